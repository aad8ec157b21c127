/*
 * Runs the per-kind combat behaviour of three lattice enemies: the stellate, the halo and the
 * cairn. Each kind's chase method sets the desired movement and then, once LatReady allows, picks
 * one attack from a day set or a night set according to LatNight. Most attacks set latAtk, store a
 * telegraph in tg and set atkCd plus a lat cooldown, and the telegraph callback applies damage
 * through Combat and LatHit and usually switches st to S.Recover. The longer attacks run as
 * coroutines that set busy and finish through LatEnd, and all of them share the lat* fields of
 * this partial class.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // STELLATE: each refold cycles the shape and opens a 0.4 s pause before it may strike again.
        void StelRefold(float now)
        {
            // Cycles 0→1→2→0. In StelChase shape 1 allows the lance, shape 2 allows the burst, and
            // shape 0 has no day attack at all.
            latShape = (latShape + 1) % 3;
            latShapeSince = now;
            // StelChase refuses day attacks until latRefoldUntil passes, and clearing
            // latShapeFired re-arms the one shot allowed per shape.
            latRefoldUntil = now + 0.4f;
            latShapeFired = false;
            // The chime only plays within 20 m of the hero (400 is 20 squared).
            if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 400f) Snd("chime", 0.3f, 0.08f);
        }
        // WARD: outside the night, turn the ward toward the recent attacker (else the hero), faster with a Tessera near.
        void StelWardTurn(float dt, float now)
        {
            // The yaw is seeded from the transform once, so the first MoveTowardsAngle step starts
            // from the actual facing rather than from 0°.
            if (!latWardInit) { latWardInit = true; latWardYaw = transform.eulerAngles.y; }
            if (LatNight) return;
            // An attacker counts only while alive and within 8 s of latAttackerAt. Otherwise the
            // ward follows Target.
            Unit to = latAttacker != null && !latAttacker.dead && now - latAttackerAt < 8f ? latAttacker : (Unit)Target;
            if (to == null) return;
            Vector3 to2 = to.Pos - Pos; to2.y = 0f;
            // Guards Atan2 against a zero-length offset when the target stands on the stellate.
            if (to2.sqrMagnitude < 0.0001f) return;
            // A nearby Tessera doubles the tuned rate; for example 90 becomes 180°/s.
            float rate = LiveConfig.F("ely.stellate.turn", 90f, 60f, 140f) * (latTessNear ? 2f : 1f);
            // Atan2(x, z) gives a yaw measured from +z, the same convention as eulerAngles.y.
            // MoveTowardsAngle handles the wrap at 360°; at 90°/s and dt 0.02 the ward turns at
            // most 1.8° per frame.
            latWardYaw = Mathf.MoveTowardsAngle(latWardYaw, Mathf.Atan2(to2.x, to2.z) * Mathf.Rad2Deg, rate * dt);
        }
        // Shape-gated chase by day, signatures by night; every attack is gated by tokens.
        void StelChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Kiting is computed before any attack gate, so the stellate keeps repositioning even
            // when no attack is chosen this frame.
            desired = Kite(to, dist, 11.5f, 14f, dt, ref spdMul);
            float now = Time.time;
            if (!LatReady) return;
            if (!LatNight)
            {
                // After a refold the stellate waits for the pause to end, and it gets only one day
                // shot per shape.
                if (now < latRefoldUntil || latShapeFired) return;
                // BeyondToken sits last in each condition, so short-circuiting evaluates it only
                // when range and token checks already pass.
                if (latShape == 1 && dist >= 3f && dist <= 12.5f && AttackTokens.HeavyFree(this) && BeyondToken()) StelLance(p);
                else if (latShape == 2 && dist <= 2f + radius + p.radius + 0.4f && BeyondToken()) StelSpikeBurst();
                return;
            }
            // latPhaseUntil is the 2 s pause opened by the sweep's last line.
            if (now < latPhaseUntil) return;
            // Night priority is ring, then beam, then sweep. Each attack that starts returns, so
            // only one begins per frame.
            if (latCdC <= 0f && dist <= 4f + p.radius && BeyondToken()) { StelSpikeRing(); return; }
            // The beam additionally needs an open navigation line to the hero and a signature slot
            // from ElyRule.
            if (latCdA <= 0f && dist >= 4f && dist <= 19f && ElyRule.SignatureAllowed(this) && AttackTokens.HeavyFree(this)
                && Nav.LineOpen(Pos, p.Pos, NavSize.S, true, true) && BeyondToken()) { StartCoroutine(StelBeam(p)); return; }
            if (latCdB <= 0f && dist >= 3f && dist <= 17f && AttackTokens.HeavyFree(this) && BeyondToken()) StelSweep(p);
        }
        // LANCE: a line toward the hero snapshot, damaging once at release. One shot per refold.
        void StelLance(Player p)
        {
            // Lane geometry is flattened to y = 0; the telegraph and the hit test use this same
            // start.
            Vector3 s = Pos; s.y = 0f;
            Vector3 d = Flat(p.Pos - s);
            // Truncated by the open probe before the cue, so the warning only shows a blade that will connect.
            float len = RmWideAfter;
            // With Nav.SafeOn the lane stops at the first blocked point, so the cue and the hit
            // cover the same length.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(s, d, len, NavSize.S));
            // The shot is spent before the length check, so a lance too blocked to fire still uses
            // up this shape until the next refold.
            latShapeFired = true;
            if (len < 4f) return;
            BeginAttack(d);
            latAtk = 1;
            float w = 0.8f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            // The callback is the release. s, d and len are captured here, so the hero moving
            // during the windup does not bend the lane.
            tg = Telegraph.Rect(s, d, len, TallyWalk, w, LatCol, () =>
            {
                // Glows sit at quarter points of the lane; for len 12 they appear at 3, 6, 9 and
                // 12 m.
                for (int i = 1; i <= 4; i++) Fx.Glow(s + Vector3.up * 2.3f + d * (len * i / 4f), LatWardGold, 1, 0.15f, 0.2f, 0.08f, 0.3f);
                Combat.Rect(s, d, len, TallyWalk, Team.Enemy, u => LatHit(u, 1.1f, d, 3f));
                Snd("magic", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            // The cooldown covers the windup plus 0.5 s of recovery.
            atkCd = w + 0.5f;
        }
        // BURST: a 2 m circle right under the stellate.
        void StelSpikeBurst()
        {
            // The burst is centred on the stellate, so the current facing is passed only to start
            // the attack.
            BeginAttack(transform.forward);
            latAtk = 2;
            Vector3 c = Pos; c.y = 0f;
            float w = 0.6f * ElyRule.WindupMul(this);
            // The centre c is snapshotted, so if the stellate moves during the 0.6 s windup the
            // circle stays put.
            tg = Telegraph.Circle(c, 2f, w, LatCol, () =>
            {
                Fx.Burst(c + Vector3.up * 2.2f, LatIvory, 10, 4f, 0.06f, 0.35f, 0.2f);
                // The hit direction points from the centre out to each unit, which pushes victims
                // radially.
                Combat.Circle(c, 2f, Team.Enemy, u => LatHit(u, 0.9f, u.Pos - c, 4f));
                Snd("hit", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            latShapeFired = true; // once per refold
            atkCd = w + 0.4f;
        }
        // BEAM: a 1.6 s charge turning toward the hero at up to 120°/s, then a locked 1.4 m strip up to 20 m, open-truncated.
        System.Collections.IEnumerator StelBeam(Player p)
        {
            // Each exit path below ends with LatEnd, including the aborts.
            busy = true;
            // The cooldown is set up front, so an aborted charge still costs the full 8 s.
            latCdA = 8f;
            latAtk = 1;
            BeginAttack(p.Pos - Pos);
            // With a windup multiplier of 1 the charge lasts 1.6 s, the heavy token is held for
            // 2.8 s and atkCd is 3.2 s.
            float chargeT = 1.6f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, chargeT + 1.2f);
            atkCd = chargeT + 1.6f;
            float e = 0f;
            while (e < chargeT && !dead && !Stunned && p && !p.dead && !elyDawnstruck) // Dawn aborts the charge.
            {
                e += Time.deltaTime;
                Vector3 toP = Flat(p.Pos - Pos);
                // Turning is capped at 120°/s, about 2° per frame at 60 fps, so a hero circling
                // fast enough outpaces the aim.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(toP), 120f * Time.deltaTime);
                // lockDir follows the rotated forward, not the hero. The strip fires wherever the
                // turn stopped.
                lockDir = transform.forward;   // the committed bearing
                latCharge = Mathf.Clamp01(e / chargeT);
                latAim = true; latAimDir = toP;
                // A glow spawns with chance dt × 6 per frame, about six per second regardless of
                // frame rate.
                if (Random.value < Time.deltaTime * 6f) Fx.Glow(Pos + Vector3.up * 1.15f, LatEmber, 1, 0.12f, 0.2f, 0.06f, 0.3f);
                yield return null;
            }
            latAim = false;
            // This re-checks the abort conditions, since the loop also ends on them before the
            // charge completes.
            if (dead || Stunned || !p || p.dead || elyDawnstruck) { LatEnd(); yield break; }
            Vector3 s = Pos; s.y = 0f;
            // The strip uses the final facing, not a fresh hero snapshot.
            Vector3 d = Flat(transform.forward);
            float len = 20f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(s, d, len, NavSize.S));
            // A lane trimmed below 3 m cancels the beam.
            if (len < 3f) { LatEnd(); yield break; }
            // Both flags are captured by the callback closure; done tells the wait loop below that
            // the release happened.
            bool done = false;
            bool heroHit = false;
            Telegraph lockTg = Telegraph.Rect(s, d, len, 1.4f, 0.6f, LatCol, () =>
            {
                done = true;
                if (dead) return;
                // heroHit is set only when LatHit reports a hit on the player, so the lingering
                // lane can still catch a hero who dodged the release.
                Combat.Rect(s, d, len, 1.4f, Team.Enemy, u => { if (LatHit(u, 1.5f, d, 3f) && u == (Unit)Player.I) heroHit = true; });
                Snd("magic", 0.55f, 0.08f);
            }, this);
            tg = lockTg;
            // The wait also ends if the telegraph object stops existing, for example if it is
            // cancelled before its callback runs.
            while (!done && !dead && lockTg) { latCharge = 1f; yield return null; }
            // A cancelled lock never reached its callback, so the linger phase is skipped.
            if (!done || dead) { LatEnd(); yield break; }
            st = S.Recover; t = 0f;
            // The beam lingers 0.6 s as a hurt lane; it can still hit the hero once if the release missed.
            e = 0f;
            while (e < 0.6f && !dead)
            {
                e += Time.deltaTime;
                // Refreshing latBeamUntil 0.05 s ahead each frame keeps the beam visible only
                // while this loop runs.
                latBeamUntil = Time.time + 0.05f; latBeamDir = d; latBeamLen = len;
                // latCharge fades from 1 to 0 over the 0.6 s linger.
                latCharge = 1f - e / 0.6f;
                var hp = Player.I;
                // A half-width of 0.7 matches the 1.4 m strip, widened by the hero's radius.
                // Ghosted heroes are ignored, and the hero can be hit at most once.
                if (!heroHit && hp && !hp.dead && !hp.ghost && LatInLane(hp.Pos, s, d, len, 0.7f + hp.radius)) { heroHit = true; LatHit(hp, 1.5f, d, 3f); }
                yield return null;
            }
            LatEnd();
        }
        // SWEEP: five lines fanned ±36° around the hero snapshot, firing in order 0.3 s apart; the last one opens a 2 s pause.
        void StelSweep(Player p)
        {
            Vector3 s = Pos; s.y = 0f;
            Vector3 aim = Flat(p.Pos - s);
            BeginAttack(aim);
            latAtk = 2;
            float mul = ElyRule.WindupMul(this);
            // A sign of -1 mirrors the fan, so the sweep runs from the other side.
            float sgn = Random.value < 0.5f ? 1f : -1f; // sweep to a coin-flipped side
            // The token lasts as long as the last line's windup: 0.9 + 0.3 × 4 = 2.1 s.
            AttackTokens.TakeHeavy(this, 2.1f * mul);
            for (int i = 0; i < 5; i++)
            {
                // The offsets are -36, -18, 0, 18 and 36° from the aim, multiplied by sgn.
                Vector3 dir = Quaternion.Euler(0f, sgn * (-36f + 18f * i), 0f) * aim;
                float len = 18f;
                // A fully blocked line still keeps 2 m, so each of the five lines fires.
                if (Nav.SafeOn) len = Mathf.Max(2f, Mathf.Min(len, Nav.OpenLength(s, dir, len, NavSize.S)));
                bool last = i == 4;
                // Windups of 0.9, 1.2, 1.5, 1.8 and 2.1 s (times the multiplier) make the lines
                // fire in order, 0.3 s apart.
                Telegraph g = Telegraph.Rect(s, dir, len, TallyWalk, (0.9f + 0.3f * i) * mul, LatCol, () =>
                {
                    // Each line briefly drives the shared beam visual for 0.12 s.
                    latBeamUntil = Time.time + 0.12f; latBeamDir = dir; latBeamLen = len;
                    Combat.Rect(s, dir, len, TallyWalk, Team.Enemy, u => LatHit(u, 1f, dir, 2f));
                    Snd("magic", 0.3f, 0.08f);
                    if (last)
                    {
                        st = S.Recover; t = 0f;
                        // This opens the 2 s night pause checked at the top of StelChase's night
                        // branch.
                        latPhaseUntil = Time.time + 2f;
                        LatticeKit();
                    }
                }, this);
                // Only the last telegraph is stored in tg; the earlier four are not kept.
                if (last) tg = g;
            }
            latCdB = 10f;
            // With a multiplier of 1 this is 2.5 s: the full fan plus 0.4 s.
            atkCd = 2.1f * mul + 0.4f;
        }
        // RING: six 0.8×6 m radial teeth, 60° apart.
        void StelSpikeRing()
        {
            BeginAttack(transform.forward);
            latAtk = 3;
            Vector3 s = Pos; s.y = 0f;
            float mul = ElyRule.WindupMul(this);
            for (int i = 0; i < 6; i++)
            {
                // Yaw is absolute: the current facing plus 0, 60, …, 300°, rotated from world
                // forward.
                Vector3 dir = Quaternion.Euler(0f, transform.eulerAngles.y + 60f * i, 0f) * Vector3.forward;
                float len = 6f;
                // A blocked tooth keeps at least 1 m.
                if (Nav.SafeOn) len = Mathf.Max(1f, Mathf.Min(len, Nav.OpenLength(s, dir, len, NavSize.S)));
                bool last = i == 5;
                // All six teeth share one windup and fire together; only the last adds the effects
                // and the recovery.
                Telegraph g = Telegraph.Rect(s, dir, len, 0.8f, 0.7f * mul, LatCol, () =>
                {
                    Combat.Rect(s, dir, len, 0.8f, Team.Enemy, u => LatHit(u, 0.8f, dir, 3f));
                    if (last)
                    {
                        Fx.Burst(s + Vector3.up * 1.6f, LatEmber, 10, 5f, 0.06f, 0.3f, 0.2f);
                        Snd("hit", 0.45f, 0.08f);
                        st = S.Recover; t = 0f;
                    }
                }, this);
                if (last) tg = g;
            }
            latCdC = 5f;
            // Because the teeth fire together, atkCd covers one windup plus 0.4 s.
            atkCd = 0.7f * mul + 0.4f;
        }
        // HALO — the orbiter: seats itself behind an ally and wards it.
        static bool HaloCrownable(Enemy o)
        {
            // Other halos, rare enemies and bosses can never carry a halo.
            if (o == null || o.kind == EnemyKind.LivingHalo || o.rare || o.isBoss) return false;
            // Elites qualify regardless of role.
            if (o.elite) return true;
            // A non-elite needs a night definition with the Heavy or Roamer role.
            return ElyNightOf(o.kind, out var def) && (def.role == ElyRole.Heavy || def.role == ElyRole.Roamer);
        }
        void HaloTick(float now)
        {
            // Crowning pauses while orbiting or while the halo is held.
            if (latOrbit || LatHeld) return;
            // The ally is dropped once it stops being an eco partner or drifts beyond 14 m (196 is
            // 14 squared).
            if (latAlly) { if (!ElyEcoPartner(latAlly) || (latAlly.Pos - Pos).sqrMagnitude > 196f) { latAlly = null; latCrowned = false; } }
            if (!latAlly)
            {
                // The timer drops 0.25 per tick and resets to 1 after each scan, so an unpartnered
                // halo searches once every four ticks.
                latAllyScanT -= 0.25f;
                if (latAllyScanT > 0f) return;
                latAllyScanT = 1f;
                latAlly = HaloPickAlly(RmWideAfter);
                latCrowned = false;
                if (!latAlly) return;
            }
            Vector3 cp = HaloCrownPoint() - Pos; cp.y = 0f;
            // Crowning latches once the halo is within 1.2 m of its seat. It resets only when the
            // ally is dropped or repicked, or an orbit starts.
            if (!latCrowned && cp.sqrMagnitude < 1.2f * 1.2f) latCrowned = true;
            if (!latCrowned) return;
            float recrown = LiveConfig.F("ely.halo.recrown", 12f, 8f, 20f);
            // A ward needs the recrown interval since the last one and a lease from ElyEcoLease at
            // the ally's position.
            if (now - latCrownAt >= recrown && ElyEcoLease(latAlly.Pos))
            {
                latCrownAt = now;
                // The ward scales with max HP and lasts one recrown interval; at the 0.15 tuning
                // an ally with maxHp 200 gains 30.
                latAlly.ElyEcoWard(latAlly.maxHp * LiveConfig.F("ely.halo.ward", 0.15f, 0.05f, 0.25f), recrown);
                // Ring and chime only play when the hero is within 30 m.
                if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 30f * 30f)
                {
                    Fx.Ring(latAlly.Pos, LatGold, Mathf.Max(0.6f, latAlly.radius + 0.3f), 14, 2f, false, 0.08f);
                    Snd("chime", 0.25f, 0.08f);
                }
            }
        }
        Enemy HaloPickAlly(float r)
        {
            Enemy best = null;
            // Squared search radius. It shrinks to each accepted candidate, so the loop ends with
            // the nearest eligible ally.
            float bd = r * r;
            for (int i = 0; i < Active.Count; i++)
            {
                var o = Active[i];
                if (!ElyEcoPartner(o) || !HaloCrownable(o)) continue;
                float d = (o.Pos - Pos).sqrMagnitude;
                if (d >= bd) continue;
                // One HALO per unit: skip an ally another halo already holds.
                bool held = false;
                // Scans the whole list for every candidate, so the cost grows with the square of
                // the active count.
                for (int j = 0; j < Active.Count && !held; j++) { var h = Active[j]; held = h && h != this && h.kind == EnemyKind.LivingHalo && !h.dead && h.latAlly == o; }
                if (held) continue;
                bd = d; best = o;
            }
            return best;
        }
        // The seat behind the ally, away from the hero when the hero is near, clamped to open ground.
        Vector3 HaloCrownPoint()
        {
            if (!latAlly) return Pos;
            Vector3 away = -latAlly.transform.forward;
            var hp = Player.I;
            // With the hero within 20 m of the ally, the seat moves to the ally's far side from
            // the hero, using it as cover.
            if (hp && (hp.Pos - latAlly.Pos).sqrMagnitude < 20f * 20f) away = Flat(latAlly.Pos - hp.Pos);
            away.y = 0f;
            // This falls back to world back when the hero stands exactly on the ally.
            if (away.sqrMagnitude < 0.0001f) away = Vector3.back;
            // The seat sits just beyond both radii, 0.1 m apart.
            Vector3 pt = latAlly.Pos + away.normalized * (latAlly.radius + radius + 0.1f);
            pt.y = 0f;
            // A blocked seat is clamped toward the ally by Nav.ClampTeleport.
            if (Nav.SafeOn && !Nav.Open(pt, NavSize.S)) pt = Nav.ClampTeleport(latAlly.Pos, pt, NavSize.S, false);
            return pt;
        }
        // Idle leash: glide toward the seat when close, otherwise steer the wander toward it.
        void HaloFollow(float dt)
        {
            if (!latAlly || latOrbit || busy || LatHeld || ElyTurn.Busy(this) || Stunned) return;
            Vector3 pt = HaloCrownPoint();
            Vector3 to = pt - Pos; to.y = 0f;
            float d = to.magnitude;
            if (d < 0.05f) return;
            // While idle the wander is pointed at the seat and wanderT is kept at 0.5 s or more.
            if (st == S.Idle)
            {
                wanderTarget = pt;
                wanderT = Mathf.Max(wanderT, 0.5f);
            }
            // Beyond 3 m the halo relies on the wander; within 3 m it glides directly.
            if (d > 3f) return;
            // The glide moves at 5 m/s, capped at the remaining distance so it never overshoots.
            Vector3 step = to / d * Mathf.Min(d, 5f * dt);
            transform.position = World.Move(Pos, step, radius, out _);
        }
        void HaloChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (latAlly)
            {
                Vector3 cp = HaloCrownPoint() - Pos; cp.y = 0f;
                // A 0.6 m dead zone stops jitter at the seat, and beyond 2 m (4 squared) it
                // hurries at 1.1×.
                desired = cp.sqrMagnitude > 0.6f * 0.6f ? cp : Vector3.zero;
                spdMul = cp.sqrMagnitude > 4f ? 1.1f : 0.6f;
            }
            else // no ally → drift back home
            {
                Vector3 home = ElyTurn.HomeOf(this) - Pos; home.y = 0f;
                desired = home.sqrMagnitude > 4f ? home : Vector3.zero;
                spdMul = 0.6f;
            }
            if (!LatReady) return;
            // The orbit is night-only and fires within 9 m; the pulse is the fallback at close
            // range.
            if (LatNight && latCdB <= 0f && dist <= 9f && ElyRule.SignatureAllowed(this)
                && BeyondToken()) { StartCoroutine(HaloOrbit(p)); return; }
            if (latCdA <= 0f && dist <= 3f + p.radius && BeyondToken()) HaloPulse();
        }
        void HaloPulse()
        {
            BeginAttack(transform.forward);
            latAtk = 1;
            Vector3 s = Pos; s.y = 0f;
            float w = 0.6f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(s, 2.5f, w, LatCol, () =>
            {
                // The ring colour switches between ember at night and gold by day.
                Fx.Ring(s, LatNight ? LatEmber : LatGold, 2.5f, 18, 5f, true, 0.1f);
                Combat.Circle(s, 2.5f, Team.Enemy, u => LatHit(u, 0.8f, u.Pos - s, 3f));
                Snd("chime", 0.35f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            latCdA = 4f;
            atkCd = w + 0.4f;
        }
        // ORBIT: circle the hero for up to 6 s at 3 m, planting a 0.9 m mark on each arc slot that fires 0.6 s later.
        System.Collections.IEnumerator HaloOrbit(Player p)
        {
            busy = true;
            latOrbit = true;
            latCdB = 10f;
            latAtk = 2;
            // Starting an orbit clears the crown, so the halo must reach its seat again before it
            // wards.
            latCrowned = false;
            st = S.Chase; t = 0f;
            lastFightT = Time.time;
            // 0.6 s lead plus 21 steps of 0.25 s gives slot times from 0.6 s to 5.85 s.
            int count = Mathf.FloorToInt(21.6f) + 1; // 22 arc slots, 0.25 s apart
            // The buffer is reused across orbits and grown only when it is too short.
            if (latOrbitPts == null || latOrbitPts.Length < count) latOrbitPts = new Vector3[count];
            Vector3 h0 = Pos - p.Pos; h0.y = 0f;
            // th0 is the halo's current angle around the hero. A random angle is used when the two
            // overlap.
            float th0 = h0.sqrMagnitude > 0.01f ? Mathf.Atan2(h0.z, h0.x) : Random.value * 6.2832f;
            float sgn = Random.value < 0.5f ? 1f : -1f;
            // sgn randomly picks the orbit direction.
            float omega = sgn * Mathf.PI; // half a lap per second
            latOrbitRoll = 20f * sgn;
            Vector3 start = Pos;
            int planned = 0;
            float e = 0f;
            while (e < 6f && !dead && p && !p.dead && !Stunned && !elyDawnstruck) // Dawn aborts the orbit.
            {
                e += Time.deltaTime;
                // Plant arc slots as they come due: shrink the radius toward 1.8 m until open, else reuse the previous slot.
                while (planned < count && e >= 0.25f * planned)
                {
                    // Slot k is planted at 0.25k s for the angle the halo reaches at 0.6 + 0.25k
                    // s. With the 0.6 s mark windup, each mark fires as the halo arrives; slot 4
                    // is planted at 1.0 s and fires at 1.6 s.
                    float eff = 0.6f + 0.25f * planned;
                    float th = th0 + omega * eff;
                    float rr = 3f;
                    // Slots are placed around the hero's position at planting time, so the ring
                    // tracks a moving hero.
                    Vector3 hg = p.Pos; hg.y = 0f;
                    Vector3 pt = hg + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * rr;
                    if (Nav.SafeOn)
                        while (rr > 1.8f && !Nav.Open(pt, NavSize.S))
                        {
                            // The radius steps 3, 2.7, 2.4, 2.1 and stops at 1.8.
                            rr = Mathf.Max(1.8f, rr - 0.3f);
                            pt = hg + new Vector3(Mathf.Cos(th), 0f, Mathf.Sin(th)) * rr;
                        }
                    // If even 1.8 m is blocked, the previous slot is reused, or the halo's own
                    // position for the first slot.
                    if (Nav.SafeOn && !Nav.Open(pt, NavSize.S)) pt = planned > 0 ? latOrbitPts[planned - 1] : Pos;
                    pt.y = 0f;
                    latOrbitPts[planned] = pt;
                    Vector3 at = pt;
                    // Marks are not stored in tg; each captures its own point.
                    Telegraph.Circle(at, 0.9f, 0.6f, LatCol, () => Combat.Circle(at, 0.9f, Team.Enemy, u => LatHit(u, 0.6f, u.Pos - at, 2f)), this);
                    planned++;
                }
                // Glide along the planted slots, facing the step.
                Vector3 desired;
                // For the first 0.6 s the halo glides from its start onto slot 0.
                if (e < 0.6f || planned < 2) desired = Vector3.Lerp(start, latOrbitPts[0], Mathf.Clamp01(e / 0.6f));
                else
                {
                    // After the lead, each slot spans 0.25 s; at e = 1.2 the halo is 40% of the
                    // way from slot 2 to slot 3.
                    int seg = Mathf.Clamp(Mathf.FloorToInt((e - 0.6f) / 0.25f), 0, planned - 1);
                    int nx = Mathf.Min(seg + 1, planned - 1);
                    desired = Vector3.Lerp(latOrbitPts[seg], latOrbitPts[nx], Mathf.Clamp01((e - 0.6f - 0.25f * seg) / 0.25f));
                }
                Vector3 step = desired - Pos;
                step.y = 0f;
                float mx = 14f * Time.deltaTime;
                // Travel is capped at 14 m/s, so the halo can fall behind its schedule when slots
                // jump.
                if (step.sqrMagnitude > mx * mx) step = step.normalized * mx;
                if (step.sqrMagnitude > 1e-6f)
                {
                    transform.position = World.Move(Pos, step, radius, out _);
                    transform.rotation = Quaternion.LookRotation(Flat(step));
                }
                yield return null;
            }
            latOrbit = false;
            latOrbitRoll = 0f;
            LatEnd();
        }
        // ── CAIRN ──────────────────
        void CairnChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // The approach is computed first, then overridden while restacking.
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (Time.time < latRestackUntil) // restack: hold still
            {
                desired = Vector3.zero;
                spdMul = 0f;
                return;
            }
            if (!LatReady) return;
            if (!LatNight)
            {
                if (latCdA <= 0f && dist <= 5.5f + p.radius && BeyondToken()) { CairnTopple(p); return; }
                // The toss waits until the thrown head is back.
                if (latCdB <= 0f && !latHeadAway && dist >= 3.5f && dist <= 10f && BeyondToken()) CairnToss(p);
                return;
            }
            // Night cairn
            Vector3 toP = Flat(p.Pos - Pos);
            // The lash needs the hero outside the front, meaning the dot of the facing with the
            // flat hero offset below 0.5.
            if (latCdC <= 0f && dist <= 5f + p.radius && Vector3.Dot(transform.forward, toP) < 0.5f && BeyondToken()) { CairnLash(); return; }
            if (latCdD <= 0f && dist <= 3.4f + p.radius && AttackTokens.HeavyFree(this) && BeyondToken()) { CairnCoil(); return; }
            if (latCdA <= 0f && dist >= 4.5f && dist <= RmWideAfter && AttackTokens.HeavyFree(this)) CairnCharge(p, dist);
        }
        // TOPPLE: a 2.6 m wide line up to 6 m toward the hero snapshot; Tesserae in the lane scatter first. Afterwards the cairn restacks for 1.4 s.
        void CairnTopple(Player p)
        {
            Vector3 s = Pos; s.y = 0f;
            Vector3 d = Flat(p.Pos - s);
            float len = 6f;
            // The topple lane keeps at least 2.5 m even when blocked.
            if (Nav.SafeOn) len = Mathf.Max(2.5f, Mathf.Min(len, Nav.OpenLength(s, d, len, NavSize.S)));
            BeginAttack(d);
            latAtk = 1;
            float w = 1f * ElyRule.WindupMul(this);
            // Tesserae start dashing at windup start, so they clear the lane before it lands.
            CairnScatter(s, d, len, 2.6f);
            tg = Telegraph.Rect(s, d, len, 2.6f, w, LatCol, () =>
            {
                Combat.Rect(s, d, len, 2.6f, Team.Enemy, u => LatHit(u, 1.4f, d, 5f));
                LatFriendly(s, d, len, 2.6f, 0f, 1.4f, 5f);
                // Dust puffs land at the thirds of the lane.
                for (int i = 1; i <= 3; i++) Fx.Dust(s + d * (len * i / 3f), 8, 3f, Game.CurrentMapDust);
                Snd("heavy", 0.6f, 0.08f);
                // These times drive both CairnChase's hold-still branch and the restack coroutine
                // below.
                latRestackStart = Time.time;
                latRestackUntil = Time.time + 1.4f;
                LatticeKit();
                st = S.Recover; t = 0f;
                StartCoroutine(CairnRestack());
            }, this);
            latCdA = 7f;
            atkCd = w + 1.6f;
        }
        System.Collections.IEnumerator CairnRestack()
        {
            // The coroutine keeps busy set until latRestackUntil passes, then calls LatEnd.
            busy = true; // locked while it restacks; the chase holds it still
            while (!dead && Time.time < latRestackUntil) yield return null;
            LatticeKit();
            LatEnd();
        }
        // Each free Tessera inside the lane dashes sideways out of it.
        void CairnScatter(Vector3 s, Vector3 d, float len, float width)
        {
            // lat is d rotated 90° in the ground plane, the lane's sideways axis.
            Vector3 lat = new Vector3(d.z, 0f, -d.x);
            for (int i = 0; i < Active.Count; i++)
            {
                var o = Active[i];
                if (!ElyEcoPartner(o) || o.kind != EnemyKind.Tessera || o.busy || ElyTurn.Busy(o) || o.Stunned) continue;
                Vector3 rel = o.Pos - s; rel.y = 0f;
                float lo = Vector3.Dot(rel, d), ll = Vector3.Dot(rel, lat);
                // The lane test pads length and half-width by the Tessera's radius, so units
                // touching the edge count.
                if (lo < -o.radius || lo > len + o.radius || Mathf.Abs(ll) > width * 0.5f + o.radius) continue;
                // Each Tessera moves out to the nearer side. With width 2.6, radius 0.5 and an
                // offset of 0.3, it moves 1.3 + 0.5 + 0.6 − 0.3 = 2.1 m, ending 2.4 m from the
                // centreline.
                Vector3 dest = o.Pos + lat * (((ll >= 0f) ? 1f : -1f) * (width * 0.5f + o.radius + 0.6f - Mathf.Abs(ll)));
                // The dash runs as the Tessera's own coroutine.
                o.StartCoroutine(o.LatDash(dest, SquashDur));
            }
        }
        void CairnToss(Player p)
        {
            // Lead the hero by 0.3 s, at most 10 m away; the landing circle is 2.2 m.
            Vector3 tgt = p.Pos + p.vel * 0.3f; tgt.y = 0f;
            Vector3 off = tgt - Pos; off.y = 0f;
            // Leads longer than 10 m are pulled back along the same bearing.
            if (off.magnitude > 10f) tgt = Pos + off.normalized * 10f;
            tgt.y = 0f;
            BeginAttack(tgt - Pos);
            latAtk = 2;
            float w = 0.9f * ElyRule.WindupMul(this);
            // The one-element array lets the callback and the iterator share the flag, since
            // iterator methods cannot take ref parameters.
            bool[] landed = { false };
            tg = Telegraph.Circle(tgt, 2.2f, w, LatCol, () =>
            {
                landed[0] = true;
                if (dead) return;
                ImpactFlash.Spawn(tgt + Vector3.up * 0.5f, LatStone, 1.3f, 0.12f, false);
                Fx.Dust(tgt, 12, 3f, Game.CurrentMapDust);
                Combat.Circle(tgt, 2.2f, Team.Enemy, u => LatHit(u, 1.1f, u.Pos - tgt, 4f));
                Snd("heavy", 0.5f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            StartCoroutine(CairnTossGo(tgt, w, tg, landed));
            latCdB = 6f;
            atkCd = w + 0.5f;
        }
        System.Collections.IEnumerator CairnTossGo(Vector3 tgt, float w, Telegraph tk, bool[] landed)
        {
            // The head flies 0.45 s before landing...
            float e = 0f;
            // With a 0.9 s windup the head leaves at 0.45 s. Windups under 0.45 s launch at once.
            float fly = Mathf.Max(0f, w - 0.45f);
            while (e < fly && !dead && tk) { e += Time.deltaTime; yield return null; }
            // A cancelled telegraph means no throw, so the head never leaves.
            if (dead || !tk) yield break;
            latTossAt = tgt;
            latTossStart = Time.time;
            // The return time is reset to a long-past value while the head is out.
            latTossBackStart = -99f;
            latHeadAway = true;
            while (!landed[0] && !dead && tk) yield return null;
            e = 0f;
            while (e < 0.4f && !dead) { e += Time.deltaTime; yield return null; } // ...rests 0.4 s after landing...
            latHeadAway = false;                 // ...then returns
            // latHeadAway clears here, allowing the next toss in CairnChase.
            latTossBackStart = Time.time;
        }
        void CairnLash()
        {
            // Backswing: a 5 m, 160° cone behind the facing held at windup start.
            Vector3 s = Pos; s.y = 0f;
            // The cone direction and lockDir are both taken from the facing at windup start.
            Vector3 back = Flat(-transform.forward);
            lastFightT = Time.time;
            tellShown = false;
            st = S.Windup;
            t = 0f;
            lockDir = Flat(transform.forward);
            latAtk = 3;
            float w = 0.9f * ElyRule.WindupMul(this);
            // The cone is 5 m long and 160° wide, pointed behind the cairn.
            tg = Telegraph.Cone(s, back, 5f, 160f, w, LatCol, () =>
            {
                SlashFx.Spawn(s + Vector3.up * 0.6f, back, 4.6f, 160f, LatNight ? LatEmber : LatStone);
                Combat.Cone(s, back, 5f, 160f, Team.Enemy, u => LatHit(u, 1.3f, u.Pos - s, 4f));
                LatFriendly(s, back, 5f, 0f, 160f, 1.3f, 4f);
                Snd("dash", 0.5f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            latCdC = 5f;
            atkCd = w + 0.4f;
        }
        void CairnCoil()
        {
            // Coil: a 3.4 m circle around the cairn after a 1.1 s windup.
            BeginAttack(transform.forward);
            latAtk = 4;
            Vector3 s = Pos; s.y = 0f;
            float w = 1.1f * ElyRule.WindupMul(this);
            // The heavy token is held only for the coil's windup.
            AttackTokens.TakeHeavy(this, w);
            tg = Telegraph.Circle(s, 3.4f, w, LatCol, () =>
            {
                ImpactFlash.Spawn(s + Vector3.up * 0.6f, LatEmber, 1.6f, 0.12f, false);
                Fx.Dust(s, 16, 4f, Game.CurrentMapDust);
                Combat.Circle(s, 3.4f, Team.Enemy, u => LatHit(u, 1.5f, u.Pos - s, 5f));
                Snd("heavy", 0.6f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            latCdD = 8f;
            // With a multiplier of 1, atkCd is 1.6 s while latCdD keeps the coil away for 8 s.
            atkCd = w + 0.5f;
        }
    }
}
