/*
 * Extends the Enemy class with a night statue enemy and with a cross-enemy ecosystem for the
 * Elysium map. At night the statue stays still unless lit: it freezes in placed light and moves at
 * half speed in any other light. It slams players close by, and dashes at players farther off when
 * it is out of light. In the ecosystem, ElyEco paces each enemy's rolls, EcoTickNow hands a roll
 * to ElyFamilyEco, and ElyEcoStrike or ElyEcoTryMeal commit an action through EcoBegin. EcoRun
 * then eases the actor in frame by frame and EcoLand resolves it through EcoBlow or ElyEcoEat.
 * Static tuning from EcoTune, the per-area lease window, victim claims and debug counters tie all
 * the actors together.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        /// <summary>
        /// Runs each tick to settle the frozen and halo states; StatueChase reads drFrozen and
        /// drHalved afterwards.
        /// </summary>
        private void StatueTick(bool night) {
            float now = Time.time;
            if (!night) {
                // DoorKit is called on every change of drFrozen, both here and when the freeze
                // toggles below.
                if (drFrozen) { drFrozen = false; DoorKit(); }  // dawn always thaws it
                drHalved = false;
                return;
            }
            // Placed light freezes it; any other light only slows it (the halo).
            bool frozenLit = false, placed = false;
            if (ElyRule.On) {
                int ri, rr; bool lit = ElyLight.InLight(Pos, out ri, out rr);
                placed = lit && ElyLight.InPlacedLight(Pos);
                frozenLit = lit && !placed;
            }
            // Every light check pushes the freeze 0.3 s ahead, so a flickering light does not
            // toggle it: placed light seen at 10.0 keeps the statue frozen until 10.3 even if it
            // is lost at 10.1.
            if (placed || now < drQaFreezeUntil) drFreezeOff = now + 0.3f;
            if (frozenLit) drHaloOff = now + 0.3f;

            bool want = now < drFreezeOff;
            if (want != drFrozen) {
                drFrozen = want; DoorKit();
                if (want) {
                    // Freezing during a windup destroys its telegraph and jumps to Recover, so the
                    // slam that was being wound up is cancelled.
                    if (tg && st == S.Windup) { Destroy(tg.gameObject); st = S.Recover; t = 0f; }
                    Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("c4bca8"), 6, TallyWalk, 0.06f, 0.4f, -0.4f);
                }
            }
            // The halo slow-down only applies while the statue is not frozen; the two are
            // exclusive.
            drHalved = !drFrozen && now < drHaloOff;
        }

        private void StatueChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            bool day = !DrNight;
            // By day the statue stays still until it has been woken, and whenever it is frozen it
            // stays still day or night.
            if ((day && !drWoke) || drFrozen) { desired = Vector3.zero; spdMul = 0f; return; }  // still
            if (to.sqrMagnitude > 0.01f && st != S.Windup)
                transform.rotation = Quaternion.LookRotation(Flat(to));

            // At night outside the halo it does not walk at all; only the dash below moves it.
            if (day || drHalved) {
                desired = Approach(to, dist, attackRange, dt, ref spdMul);
                spdMul *= 0.5f;                            // half speed by day / in the halo
            } else { desired = Vector3.zero; spdMul = 0f; }

            if (!DrReady) return;
            // The slam needs the player within 3 units plus the player's radius. With radius 0.5
            // the slam fires at dist ≤ 3.5, and the dash below needs 3.2 < dist < 16, so the two
            // ranges overlap by 0.3.
            if (drCdA <= 0f && dist <= 3f + p.radius && BeyondToken()) { StatueSlam(p, day); return; }
            // The dash is night-only, outside the halo, and gated by ElyRule.SignatureAllowed.
            if (!day && !drHalved && drCdB <= 0f && dist > 3f + p.radius - 0.3f && dist < 16f && ElyRule.SignatureAllowed(this))
                StartCoroutine(StatueDash(p));
        }

        // Overhead slam; the windup is longer by day.
        private void StatueSlam(Player p, bool day) {
            // Direction and origin are captured now, so the blow lands where the telegraph showed
            // even if the player moves.
            Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            // Windup example: with WindupMul 1 it lasts 0.5 s at night and 0.575 s by day.
            float wb = 0.5f * ElyRule.WindupMul(this) * (day ? 1.15f : 1f);
            tg = Telegraph.Cone(o, d, 3f, 100f, wb, DrCol, () => {
                SlashFx.Spawn(o + Vector3.up * 1.3f, d, 2.6f, 100f, DrNight ? Art.Hex("ffb04a") : Art.Hex("e8e0cc"), 1f, 0.14f, 1.3f, 0f);
                Combat.Cone(o, d, 3f, 100f, Team.Enemy, u => DrHit(u, 1.3f, d, 4f));
                Snd("heavy", 0.5f, 0.08f);
                // The callback ends the attack by moving to Recover; atkCd below covers the windup
                // plus VesselBlowTime.
                st = S.Recover; t = 0f;
            }, this); drCdA = 2f; atkCd = wb + VesselBlowTime;
        }

        // Lunging rush through the player
        private IEnumerator StatueDash(Player p) {
            // busy blocks other actions until the coroutine clears it on every exit path; drCdB
            // starts at once, so an aborted dash still costs its cooldown.
            busy = true; drCdB = 2.5f;
            float wm = ElyRule.WindupMul(this);
            if (drRig) drRig.crouch = 1f;
            // Crouched windup of 0.1 s times the windup multiplier, cut short by death or
            // freezing.
            for (float w = 0f; w < 0.1f * wm && !dead && !drFrozen; w += Time.deltaTime) yield return null;
            if (drRig) drRig.crouch = 0f;
            // The dash is dropped if the statue died or froze, the player is gone or dead, or dawn
            // came during the windup.
            if (dead || drFrozen || !p || p.dead || !DrNight) { busy = false; yield break; }
            Vector3 from = Pos; from.y = 0f;
            Vector3 d = Flat(p.Pos - from);
            // The rush stops short of the player by both radii plus 0.7. With the player 6 away
            // and radii 0.5 each, stop = 4.3, which is within the 0..8 clamp.
            float stop = (p.Pos - from).magnitude - (radius + p.radius + 0.7f);
            float len = Mathf.Clamp(stop, 0f, 8f);
            Vector3 end = from + d * len;
            // When navigation is on, the end point is pulled back to a reachable spot.
            if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, navSize);
            end.y = 0f;
            float total = (end - from).magnitude;
            float moved = 0f;
            transform.rotation = Quaternion.LookRotation(d);
            if (drRig) drRig.dashing = true;
            Snd("dash", 0.45f);
            while (moved < total - 0.05f && !dead && !drFrozen) {
                // Moves at 8 units per second and never overshoots the planned total.
                float mv = Mathf.Min(total - moved, 8f * Time.deltaTime);
                Vector3 before = Pos;
                transform.position = World.Move(Pos, d * mv, radius, out bool hit);
                Vector3 real = Pos - before; real.y = 0f;
                moved += mv;
                // Stops early on a collision, or when World.Move let through less than 30% of the
                // step, so a stalled dash does not keep trying.
                if (hit || real.magnitude < mv * 0.3f) break;
                yield return null;
            }
            if (drRig) drRig.dashing = false;
            busy = false;
            // A dash that ends within 3 + radius + 0.4 of the player clears both cooldowns and
            // chains straight into a slam with the night windup.
            if (!dead && !drFrozen && p && !p.dead && (p.Pos - Pos).magnitude <= 3f + p.radius + 0.4f) {
                atkCd = 0f; drCdA = 0f;
                if (DrReady) StatueSlam(p, false);
            }
        }

        private void StatueWakeByDay() {
            // Waking by day sets the aggro radius to 14 and resets drWakeHits; only an idle or
            // returning statue is pushed into aggro.
            drWoke = true; elyDormant = false; drWakeHits = 0; aggroR = 14f;
            if (st == S.Idle || st == S.Return) Aggro();
            StartCoroutine(StatueRise());
            Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("c4bca8"), 12, 1.8f, 0.07f, 0.6f, -0.6f);
            Snd("magic", VesselBlowTime, 0.08f);
        }
        /// <summary>
        /// Holds busy for TallyWalk seconds as a rising pause, then puts down dust unless the
        /// statue died.
        /// </summary>
        private IEnumerator StatueRise() {
            busy = true;
            for (float w = 0f; w < TallyWalk && !dead; w += Time.deltaTime) yield return null;
            if (!dead) Fx.Dust(Pos, 12, 2.2f, new Color(0.77f, 0.74f, 0.66f, 0.8f));
            busy = false;
        }

        // By day, a dormant statue standing away from its post walks back to it.
        internal bool StatueMakeWay() {
            // Only a dormant, idle, unheld VigilStatue by day that has not been woken and has
            // nothing else going on qualifies.
            if (kind != EnemyKind.VigilStatue || puppet || dead || !elyDormant || DrNight || drWoke || busy
                || st != S.Idle || Stunned || ElyTurn.Busy(this) || DrHeld) return false;
            Vector3 back = home - Pos; back.y = 0f;
            // 2.25 is 1.5 squared, so statues within 1.5 units of home stay put and this returns
            // false.
            if (back.sqrMagnitude < 2.25f) return false;
            elyDormant = false; st = S.Return;
            StartCoroutine(StatueRise());
            return true;
        }

        /// <summary>
        /// Scales the enemy's dmg by mul and sets the hit direction explicitly on the built Hit;
        /// returns whatever the target's Damage reports.
        /// </summary>
        private bool DrHit(Unit u, float mul, Vector3 dir, float knock) {
            if (!u) return false;
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            return u.Damage(h);
        }
        /// <summary>
        /// Slides along a straight line over secs seconds; lengths up to 0.01 return at once
        /// without touching busy.
        /// </summary>
        private IEnumerator DrDash(Vector3 dir, float len, float secs) {
            if (len <= 0.01f) yield break;
            busy = true;
            float e = 0f;
            Vector3 from = Pos, end = from + dir * len;
            if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, navSize);
            while (e < secs && !dead) {
                e += Time.deltaTime;
                Vector3 want = Vector3.Lerp(from, end, Mathf.Clamp01(e / secs));
                // Each frame moves toward the lerped point through World.Move and ends the slide
                // on the first collision.
                transform.position = World.Move(Pos, want - Pos, radius, out bool hj);
                if (hj) break;
                yield return null;
            }
            busy = false;
        }

        /// <summary>
        /// Clears busy and the rig pose; only a living enemy is put into Recover.
        /// </summary>
        private void DrEnd() {
            busy = false;
            if (drRig) { drRig.hop = 0f; drRig.crouch = 0f; drRig.dashing = false; }
            if (!dead) { st = S.Recover; t = 0f; }
        }

        /// <summary>
        /// Always reports that no attack fired.
        /// </summary>
        private bool DoorQaFire(string attack) {
            return false;
        }

        private static void ElyEcoNothing() {
        }

        // ---- ecosystem cadence -------------------------------------------
        // Elysium enemies strike and eat one another near the player, paced
        // per area.

        // Switched off with the "elyeco" live config key.
        public static bool ElyEcoOn => World.Map == MapId.Elysium && !LiveConfig.Off("elyeco");

        /// <summary>
        /// Refreshes the static ecosystem tuning at most once per second; ElyEcoReset sets
        /// ecoTuneAt to -1 so the next call reloads it.
        /// </summary>
        private static void EcoTune() {
            float now = Time.time;
            if (now < ecoTuneAt) return;
            ecoTuneAt = now + 1f;
            // Rolls per second become a period: 4 per second gives ecoPeriod 0.25 s.
            ecoPeriod  = 1f / LiveConfig.F("ely.ecoHz", 4f, 2f, 6f);
            float rg  = LiveConfig.F("ely.ecoRange", 40f, RmSeen, 50f);
            // Stored squared so EcoTickNow can compare it directly with sqrMagnitude.
            ecoRange2 = rg * rg;
            ecoRate   = Mathf.RoundToInt(LiveConfig.F("ely.ecoRate", 3f, 1f, 6f));
            ecoMealGap = LiveConfig.F("ely.ecoMeal", 20f, RmWideAfter, 40f);
            ecoLungeT = LiveConfig.F("ely.ecoLunge", VesselBlowTime, VesselLungeTime, 0.8f);
            ecoReach  = LiveConfig.F("ely.ecoReach", 6f, 3f, 8f);
            ecoRoam   = LiveConfig.F("ely.ecoRoam", RmWideAfter, 6f, 20f);
            // ecoCap slots 0, 1 and 2 hold the caps for the damage, attack and move buffs that
            // ElyEcoMul applies.
            ecoCap[0] = LiveConfig.F("ely.ecoBuff.dmg", VesselLungeTime, 0.1f, 0.3f);
            ecoCap[1] = LiveConfig.F("ely.ecoBuff.atk", VesselLungeTime, 0.1f, 0.3f);
            ecoCap[2] = LiveConfig.F("ely.ecoBuff.move", VesselLungeTime, 0.1f, 0.3f);
        }

        // Per-actor cadence. A stable actor id spreads the rolls across
        // neighbouring frames.
        private void ElyEco(float dt) {
            // A committed action keeps advancing every frame, independent of the roll cadence.
            if (elyEcoAct != 0) EcoRun(dt);      // finish a committed action first
            if (elyEcoPhase < 0) {
                EcoTune();
                // Stable per-object phase from the net id, or a local counter.
                elyEcoPhase = (netId != 0 ? netId : ++elyEcoSeq) & 15;
                elyEcoT = ElyEcoWindow.FirstDelay(elyEcoPhase, ecoPeriod);
            }
            // Step advances elyEcoT and reports when this actor's next roll is due.
            if (!ElyEcoWindow.Step(ref elyEcoT, dt, ecoPeriod)) return;
            EcoTune();
            EcoTickNow(false);
        }

        // One tactic roll. Returns whether it ran. A qa call skips the range
        // check against the local player.
        private bool EcoTickNow(bool qa) {
            // Puppets, illusions, soul-mode, dead or already-acting enemies never roll.
            if (!ElyEcoOn || dead || puppet || illusion || soulMode != SoulMode.None) return false;
            if (elyEcoAct != 0 || ElyTurn.Busy(this)) return false;

            if (!qa) {
                // Only roll within range of the local player.
                Player p = Player.I;
                // Rolls happen only while a non-ghost local player is inside ecoRange.
                if (!p || p.ghost || (p.Pos - Pos).sqrMagnitude > ecoRange2) return false;
            }
            ecoTicks++;
            ecoFamTicks[(int)ElyFam]++;
            ElyFamilyEco(ecoPeriod);
            return true;
        }

        /// <summary>
        /// Clears the area window, all counters and the last refusal reason, and forces tuning to
        /// reload.
        /// </summary>
        public static void ElyEcoReset() {
            elyEcoWin.Reset();
            ecoTuneAt = -1f;
            ecoGo=0; ecoRefused=0; ecoCancelled=0; ecoTaken=0; ecoEaten=0; ecoMeals=0; ecoStrikes=0; ecoTicks=0;
            for (int i=0;i<ecoFamTicks.Length;i++) ecoFamTicks[i]=0;
            ecoWhy = "";
        }

        // A live Elysium enemy other than this one.
        public bool ElyEcoPartner(Enemy o) => o && o != this && ElyEcoOwned(o);

        /// <summary>
        /// Props, bosses and non-Elysium enemies are never ecosystem partners, whatever their
        /// state.
        /// </summary>
        public static bool ElyEcoOwned(Enemy o)
            => o && !o.dead && !o.puppet && !o.illusion && o.soulMode == SoulMode.None
               && !o.isProp && !o.isBoss && o.IsEly;

        // Whether a candidate passes the kind and need filters.
        private static bool EcoMatch(Enemy o, EnemyKind k, ElyEcoNeed need, float now) {
            // A negative kind matches every kind.
            if ((int)k >= 0 && o.kind != k) return false;
            if (need == ElyEcoNeed.Any) return true;
            // nightReady is true when the enemy is in its night form and not unturned; the Night
            // and Day flags test it in opposite directions, so asking for both matches nothing.
            bool nightReady = o.elyNight && !o.elyUnturned;
            if ((need & ElyEcoNeed.Night) != 0 && !nightReady) return false;
            if ((need & ElyEcoNeed.Day) != 0 && nightReady) return false;
            if ((need & ElyEcoNeed.Awake) != 0 && o.elyDormant) return false;
            if ((need & ElyEcoNeed.Free) != 0) {
                // Free requires no live claim, no committed action, not busy and no ElyTurn hold.
                if (now < o.elyEcoClaimUntil || o.elyEcoAct != 0 || o.busy || ElyTurn.Busy(o)) return false;
            }
            if ((need & ElyEcoNeed.Calm) != 0 && o.st != S.Idle && o.st != S.Return) return false;
            if ((need & ElyEcoNeed.NoRare) != 0 && o.rare) return false;        // never a rare one
            return true;
        }

        public Enemy ElyEcoNearest(EnemyKind k, float r, ElyEcoNeed need = ElyEcoNeed.Any) {
            EcoScan(k, r, need, out _, out var best);
            return best;
        }

        // Nearest candidate inside radius, and how many are inside it (self
        // excluded, dead excluded).
        private void EcoScan(EnemyKind k, float r, ElyEcoNeed need, out int count, out Enemy best) {
            // Puppets and dead scanners report zero and null.
            count = 0; best = null;
            if (puppet || dead) return;
            float r2 = r * r, bestD = float.MaxValue;
            float now = Time.time;
            Vector3 me = Pos;
            for (int i = 0; i < Active.Count; i++) {
                Enemy o = Active[i];
                if (!ElyEcoPartner(o)) continue;
                if (!EcoMatch(o, k, need, now)) continue;
                Vector3 dd = o.Pos - me; dd.y = 0f;
                // Distances are horizontal and squared; because of the strict less-than, the first
                // of two equally near candidates wins.
                float d = dd.sqrMagnitude;
                if (d > r2) continue;
                count++;
                if (d < bestD) { bestD = d; best = o; }
            }
        }

        // ---- scans -------------------------------------------------------

        // Repeated scans within one director period are answered from a
        // two-slot cache; a cached nearest that is no longer a partner forces
        // a fresh scan.
        public int ElyEcoCount(EnemyKind k, float r, ElyEcoNeed need = ElyEcoNeed.Any)
            => EcoCached(k, r, need, out _);
        public bool ElyEcoNear(EnemyKind k, float r, ElyEcoNeed need = ElyEcoNeed.Any)
            => ElyEcoCount(k, r, need) > 0;
        public Enemy ElyEcoNearestCached(EnemyKind k, float r, ElyEcoNeed need = ElyEcoNeed.Any)
            { EcoCached(k, r, need, out var b); return b; }

        /// <summary>
        /// Slots match on kind, need and exactly the same radius, and stay valid for one ecoPeriod.
        /// A cached empty result is reused without a partner check.
        /// </summary>
        private int EcoCached(EnemyKind k, float r, ElyEcoNeed need, out Enemy nearest) {
            float now  = Time.time;
            int   kk   = (int)k, nn = (int)need;
            if (elyEcoQ0.kind == kk && elyEcoQ0.need == nn && elyEcoQ0.r == r && now < elyEcoQ0.until
                && (elyEcoQ0.count == 0 || ElyEcoPartner(elyEcoQ0.nearest)))
                { nearest = elyEcoQ0.nearest; return elyEcoQ0.count; }
            if (elyEcoQ1.kind == kk && elyEcoQ1.need == nn && elyEcoQ1.r == r && now < elyEcoQ1.until
                && (elyEcoQ1.count == 0 || ElyEcoPartner(elyEcoQ1.nearest)))
                { nearest = elyEcoQ1.nearest; return elyEcoQ1.count; }
            EcoTune();
            EcoScan(k, r, need, out int count, out nearest);
            var slot = new ElyEcoQuery { kind = kk, need = nn, r = r, count = count, nearest = nearest, until = now + ecoPeriod };
            // Writes alternate between the two slots, so the older entry is always the one
            // replaced.
            if (elyEcoQFlip) elyEcoQ1 = slot; else elyEcoQ0 = slot;
            elyEcoQFlip = !elyEcoQFlip;
            return count;
        }

        // Which zone a point is standing in. Overlapping zones go to the
        // nearest center; points outside every zone, and zones from 7 on,
        // share area 7.
        public static int ElyEcoArea(Vector3 p) {
            // Zones are tested by horizontal distance. A point inside zones 2 and 9 that is nearer
            // zone 9's center gives best = 9, which folds into area 7.
            int best = 7; float bestD = float.MaxValue;
            List<Zone> zs = World.Zones;
            for (int i = 0; i < zs.Count; i++) {
                Zone z = zs[i]; if (z == null) continue;
                float dx = p.x - z.center.x, dz = p.z - z.center.z;
                float d = dx * dx + dz * dz;
                if (d < z.radius * z.radius && d < bestD) { bestD = d; best = i; }
            }
            return best >= 7 ? 7 : best;
        }

        // ---- pacing ------------------------------------------------------

        // A decisive move needs a lease from its area's window, capped at
        // ecoRate.
        public static bool ElyEcoLease(Vector3 at) {
            if (!ElyEcoOn) { ecoWhy = "off"; return false; }
            EcoTune();
            // Take grants the lease when the area still has fewer than ecoRate moves inside the
            // current window.
            if (elyEcoWin.Take(ElyEcoArea(at), Time.time, ecoRate)) return true;
            // ecoWhy keeps only the latest refusal, for debugging.
            ecoWhy = "area cap"; ecoRefused++;
            return false;
        }

        // Meal spacing: each actor waits out the kind's gap and the
        // configured meal gap since its last meal.
        public bool ElyEcoMealReady(float kindGap) {
            EcoTune();
            // MealGap combines the kind's gap with the configured gap, and MealReady compares
            // elyEcoMealAt against it.
            return ElyEcoWindow.MealReady(elyEcoMealAt, Time.time, ElyEcoWindow.MealGap(kindGap, ecoMealGap));
        }

        // ---- protection --------------------------------------------------

        // A victim is reserved for a while so the next scan only picks free
        // ones.
        public static void ElyEcoClaim(Enemy o, float secs) {
            // Claims only ever extend: a shorter claim leaves the longer one in place, and
            // negative seconds count as zero.
            if (!o) return;
            float until = Time.time + Mathf.Max(0f, secs);
            if (until > o.elyEcoClaimUntil) o.elyEcoClaimUntil = until;
        }

        // Reason of the last refusal.
        public static string ElyEcoWhy => ecoWhy;
        public bool ElyEcoActing => elyEcoAct != 0;
        /// <summary>
        /// Progress from 0 to 1 through the action: a duration of 0.5 with 0.2 left gives 0.6.
        /// </summary>
        public float ElyEcoActU => elyEcoAct != 0 && elyEcoActDur > 0f
            ? Mathf.Clamp01(1f - elyEcoActT / elyEcoActDur) : 0f;

        // An event goes ahead only when all of these hold.
        private bool EcoCanAct(Enemy victim) {
            // Checks run in order, so ecoWhy names the first one that fails.
            if (!ElyEcoOn) { ecoWhy = "off"; return false; }
            if (puppet || dead || illusion || soulMode != SoulMode.None || !IsEly) { ecoWhy = "actor"; return false; }
            if (elyEcoAct != 0 || busy || ElyTurn.Busy(this) || Stunned || knockdownT > 0f || staggerT > 0f) { ecoWhy = "busy"; return false; }
            // The actor must be in Idle exactly; Return does not count here, unlike the Calm
            // filter.
            if (st != S.Idle) { ecoWhy = "not idle"; return false; }             // no hit lands mid-strike
            if (!ElyRule.CanStartAttack(this)) { ecoWhy = "attack"; return false; }
            if (!ElyEcoPartner(victim) || victim.rare) { ecoWhy = "victim"; return false; }
            if (Time.time < victim.elyEcoClaimUntil || victim.elyEcoAct != 0 || ElyTurn.Busy(victim)) { ecoWhy = "claimed"; return false; }
            Vector3 to = victim.Pos - Pos; to.y = 0f;
            // Reach is measured between body edges: centers 7 apart with radii 0.5 each leave a
            // gap of 6, which passes when ecoReach is 6.
            if (to.magnitude - radius - victim.radius > ecoReach) { ecoWhy = "reach"; return false; }
            return true;
        }

        // Strike a chosen victim: commit to closing on it, then land the blow as
        // if the attack had connected. Returns whether the move was taken.
        public bool ElyEcoStrike(Enemy victim, float mul, float knock = 2f) {
            EcoTune();
            if (!EcoCanAct(victim)) { ecoRefused++; return false; }
            // The lease is asked for only after every other check passes, so refused attempts do
            // not use up the area cap.
            if (!ElyEcoLease(victim.Pos)) return false;
            // Multiplier is clamped to 0..3 and knockback to 0..8 before they are stored for
            // EcoBlow.
            EcoBegin(1, victim, ecoLungeT, Mathf.Clamp(mul, 0f, 3f), Mathf.Clamp(knock, 0f, 8f));
            // The started lunge's own low mark, from where it will stand.
            Vector3 at = elyEcoTo - elyEcoFrom; at.y = 0f;
            Vector3 dir = at.sqrMagnitude > 0.0001f ? at.normalized : transform.forward;
            // The marker spans the lunge path plus the victim's radius and 0.4, and is at least
            // 0.8 wide.
            float len = at.magnitude + victim.radius + 0.4f;
            float wid = Mathf.Max(0.8f, radius * 1.6f);
            // Updating is cleared while the telegraph is created and put back in finally, even if
            // creation throws.
            var was = Updating; Updating = null;
            try {
                    Telegraph.Rect(elyEcoFrom, dir, len, wid, ecoLungeT, ElyEcoMarker, ElyEcoNoop);
            }
            finally { Updating = was; }
            ecoStrikes++;
            return true;
        }

        // Start closing on the prey for a meal; returns whether it began. The
        // outcome is read later through ElyEcoMealDone.
        public bool ElyEcoTryMeal(Enemy prey, float kindGap, float approachSecs = 0.5f) {
            EcoTune();
            if (!EcoCanAct(prey)) { ecoRefused++; return false; }
            // The meal clock is checked after EcoCanAct, so a refusal for this reason means
            // everything else passed.
            if (!ElyEcoMealReady(kindGap)) { ecoWhy = "meal clock"; ecoRefused++; return false; }
            if (!ElyEcoLease(prey.Pos)) return false;
            // The meal clock is stamped when the approach starts, so a cancelled approach still
            // counts as a meal for spacing.
            elyEcoMealAt = Time.time;
            EcoBegin(2, prey, Mathf.Clamp(approachSecs, VesselLungeTime, 1.5f), 0f, 0f);
            ecoMeals++;
            return true;
        }

        // Meal state machine: set by EcoLand, polled once a tick. True
        // exactly once.
        public bool ElyEcoMealDone(out EnemyKind ate) {
            // ate always carries the last eaten kind, even when the result is false.
            ate = elyEcoAteKind;
            if (!elyEcoAte) return false;
            elyEcoAte = false;
            return true;
        }

        // Consume a chosen victim. A prey a player hit lately dies for real;
        // otherwise the body is only taken back.
        public bool ElyEcoEat(Enemy prey) {
            if (!ElyEcoPartner(prey)) return false;
            Vector3 dir = prey.Pos - Pos; dir.y = 0f;
            // With ElyRule on, ElyRule.Assist decides whether the prey was hit lately; otherwise
            // the prey's localHitT must fall within the ely.assist window.
            if (ElyRule.On ? ElyRule.Assist(prey) : Time.time - prey.localHitT <= LiveConfig.F("ely.assist", 8f, 4f, RmWideAfter)) {
                // The damage is far above any possible health and unblockable, meant to kill
                // outright; a prey that still survives falls through to being taken back.
                prey.Damage(new Hit {
                    source = this, amount = prey.maxHp * 10000f + 10f, unblockable = true, dir = dir, sfx = ""
                });
                if (prey.dead) {
                    ecoEaten++;
                    return true;
                }
            }
            // Returns true for any partner prey, whether it died for real or was only removed.
            ElyEcoTakeBack(prey, true);
            ecoTaken++;
            return true;
        }

        // Removes a body without credit or loot.
        public static void ElyEcoTakeBack(Enemy e, bool fx) {
            // Already-dead enemies are left alone, so a body is never removed twice.
            if (!e || e.dead) return;
            if (fx && e.visual) Fx.Burst(e.Pos + Vector3.up * e.height * 0.5f,
                                         e.elyNight && !e.elyUnturned ? new Color(1f, 0.6f, VesselLungeTime) : new Color(0.95f, 0.92f, 0.85f),
                                         8, 2.4f, 0.08f, 0.5f, 0.5f);
            // Marked dead before the net message and destruction, so other code sees it gone at
            // once.
            e.dead = true; e.hp = 0f;
            // Only the owning side with a net id reports the removal.
            if (!e.puppet && e.netId != 0) Net.EnemyKilled(e.netId, true);
            if (e.tg) Destroy(e.tg.gameObject);
            Active.Remove(e);
            Destroy(e.gameObject);
        }

        // ---- representative's movement -----------------------------------

        public bool ElyEcoGo(Vector3 at, float hold) {
            if (!ElyEcoOn || puppet || dead || st != S.Idle || elyEcoAct != 0 || busy || ElyTurn.Busy(this)) return false;
            EcoTune();
            // The target is pulled onto the ecoRoam circle around home: home at the origin, a
            // target at x = 30 and roam 12 gives x = 12.
            Vector3 back = at - home; back.y = 0f;
            if (back.sqrMagnitude > ecoRoam * ecoRoam) at = home + back.normalized * ecoRoam;
            at.y = Pos.y;
            if (Nav.SafeOn && !Nav.LineOpen(Pos, at, navSize)) at = Nav.ClampTeleport(Pos, at, navSize);
            // Targets in a safe zone or on unwalkable ground are rejected rather than moved.
            if (World.InSafeZone(at) || !World.Walkable(at)) return false;
            wanderTarget = at;
            // The wander hold is raised to the requested time, clamped to 0.25..8, and never
            // shortened.
            wanderT = Mathf.Max(wanderT, Mathf.Clamp(hold, 0.25f, 8f));
            ecoGo++;
            return true;
        }
        private void EcoBegin(byte act, Enemy victim, float secs, float mul, float knock) {
            Vector3 from = Pos;
            Vector3 d = victim.Pos - from; d.y = 0f;
            float full = d.magnitude;
            Vector3 dir = full > 0.001f ? d / full : transform.forward;
            // Stop just outside the victim's body, never overlapping it.
            float travel = Mathf.Clamp(full - radius - victim.radius - 0.15f, 0f, ecoReach);
            Vector3 to = from + dir * travel;
            to.y = from.y;
            if (travel > 0.05f && Nav.SafeOn) { to = Nav.ClampTeleport(from, to, navSize); to.y = from.y; }
            elyEcoAct = act; elyEcoVictim = victim;
            elyEcoFrom = from; elyEcoTo = to;
            // elyEcoActT counts down from the duration; ElyEcoActU and EcoRun both read it against
            // elyEcoActDur.
            elyEcoActDur = elyEcoActT = secs;
            elyEcoActMul = mul; elyEcoActKnock = knock;
            elyEcoSeen = Time.time;
            // The claim outlasts the action by 0.5 s so no one else picks the victim before it
            // resolves.
            ElyEcoClaim(victim, secs + 0.5f);
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.5f) transform.rotation = Quaternion.LookRotation(dir);
        }

        // Eases toward the victim over the act's time, then lands.
        private void EcoRun(float dt) {
            float now = Time.time;
            // The action is cancelled if the actor left Idle, was disabled, or went unticked for
            // longer than VesselLungeTime plus a frame.
            if (dead || st != S.Idle || Stunned || knockdownT > 0f || ElyTurn.Busy(this)
                || !ElyEcoOn || now - elyEcoSeen > VesselLungeTime + dt) { EcoCancel(); return; }
            elyEcoSeen = now;
            elyEcoActT -= dt;
            float p = elyEcoActDur > 0f ? Mathf.Clamp01(1f - elyEcoActT / elyEcoActDur) : 1f;
            // Smoothstep eases the start and end of the move: p = 0.25 becomes 0.15625, and p =
            // 0.5 stays 0.5.
            p = p * p * (3f - 2f * p);   // smoothstep
            Vector3 step = Vector3.Lerp(elyEcoFrom, elyEcoTo, p) - Pos; step.y = 0f;
            // Only the missing distance toward the eased point is applied, through World.Move, so
            // walls still block it.
            if (step.sqrMagnitude > 1e-6f) transform.position = World.Move(Pos, step, radius, out _);
            wanderTarget = Pos;                               // hold; never drift off the victim
            if (wanderT < 0.3f) wanderT = 0.3f;                   // while the move lasts
            if (elyEcoActT <= 0f) EcoLand();
        }
        /// <summary>
        /// Cancelling frees the victim's claim straight away instead of waiting for it to expire.
        /// </summary>
        private void EcoCancel() {
            if (elyEcoAct == 0) return;
            if (elyEcoVictim) elyEcoVictim.elyEcoClaimUntil = 0f;
            elyEcoAct = 0; elyEcoVictim = null;
            ecoCancelled++;
        }
        private void EcoLand() {
            Enemy victim = elyEcoVictim;
            byte act = elyEcoAct;
            // The action is cleared before it resolves, so a failed landing leaves the actor free
            // to roll again.
            elyEcoAct = 0; elyEcoVictim = null;
            if (!ElyEcoPartner(victim)) { ecoCancelled++; return; }
            Vector3 step = victim.Pos - Pos; step.y = 0f;
            // If the victim moved more than a unit beyond body contact, the claim is released and
            // nothing lands.
            if (step.magnitude > radius + victim.radius + 1f)
                { victim.elyEcoClaimUntil = 0f; ecoCancelled++; return; }   // ran off
            if (act == 1) EcoBlow(victim, step);
            else if (act == 2 && ElyEcoEat(victim)) {
                elyEcoAte = true; elyEcoAteKind = victim.kind;
            }
        }
        // Land the blow; the victim and its calm pack mates that turn to chase
        // are calmed again unless a player hit them lately.
        private void EcoBlow(Enemy v, Vector3 dir) {
            // Victim and pack mates that are calm before the blow are recorded with their states,
            // up to the buffer's length.
            int calmCount = 0;
            if (v.st == S.Idle || v.st == S.Return) { ecoCalm[calmCount] = v; ecoCalmSt[calmCount] = v.st; calmCount++; }
            if (v.pack != null) for (int i = 0; i < v.pack.alive.Count && calmCount < ecoCalm.Length; i++) {
                Enemy m = v.pack.alive[i];
                if (!m || m == v || m.dead || m.puppet) continue;
                if (m.st == S.Idle || m.st == S.Return) { ecoCalm[calmCount] = m; ecoCalmSt[calmCount] = m.st; calmCount++; }
            }
            // Damage is the actor's dmg times the stored multiplier times ElyRule.DamageMul.
            float pool = dmg * elyEcoActMul * ElyRule.DamageMul(this);
            v.Damage(new Hit { amount = pool, source = this, dir = dir,
                               knock = elyEcoActKnock, element = def.element, sfx = "" });
            float now = Time.time;
            for (int i = 0; i < calmCount; i++) {
                // Slots are nulled as they are read. A mate is put back in its earlier state only
                // if it switched to Chase and no player hit it in the last 2 s.
                Enemy m = ecoCalm[i]; ecoCalm[i] = null;     // never holds a destroyed body past this frame
                if (!m || m.dead || m.st != S.Chase || now - m.localHitT < 2f) continue;
                m.st = ecoCalmSt[i]; m.rushT = 0f;
            }
            // The blow can destroy the victim, so it is checked again before the effect.
            if (v) Fx.Burst(v.Pos + Vector3.up * v.height * 0.5f, ElyEcoMarker, 6, 2.2f, 0.07f, VesselBlowTime, 0.4f);
            Snd("hit", 0.25f, 0.08f);
        }

        // Timed stat buff per source, kept in a ledger.
        public void ElyEcoBuff(ElyEcoStat stat, int source, float amount, float seconds) {
            if (puppet || dead || !IsEly || seconds <= 0f) return;
            // The ledger is created on the first buff; ElyEcoMul returns 1 while there is none.
            elyEcoBuffs ??= new ElyEcoLedger();
            float now = Time.time;
            elyEcoBuffs.Set((int)stat, source, amount, now + seconds, now);
        }

        public float ElyEcoMul(ElyEcoStat stat) {
            if (elyEcoBuffs == null || puppet) return 1f;
            EcoTune();
            int s = (int)stat;
            // Stats outside 0..2 use the damage cap. The result is 1 plus the ledger's sum for
            // that stat, with the stat's cap passed in.
            return 1f + elyEcoBuffs.Sum(s, Time.time, ecoCap[s < 0 || s > 2 ? 0 : s]);
        }

        // A ward that absorbs damage for a while.
        public void ElyEcoWard(float amount, float seconds) {
            if (puppet || dead) return;
            // Puppets and dead enemies get no ward; otherwise ElyRule.SetWard takes the amount and
            // the duration.
            ElyRule.SetWard(this, amount, seconds);
        }

        // ================= shared kit =================
        private bool IsLatticeKind => kind >= EnemyKind.Tessera && kind <= EnemyKind.Cairnwyrm;
        private Color LatCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;
        private bool LatNight => elyNight && !elyUnturned;
        private bool LatHeld => false;   // never frozen in place
        /// <summary>
        /// Ready only when off cooldown, not busy, not dawnstruck, not stunned, and neither ElyRule
        /// nor ElyTurn blocks attacks.
        /// </summary>
        private bool LatReady => !LatHeld && atkCd <= 0f && !busy && !elyDawnstruck
                                 && !Stunned && ElyRule.CanStartAttack(this)
                                 && !ElyTurn.HoldsAttacks(this);
    }

}
