/*
 * Adds partnered and solo attack routines to the partial Enemy class, along with static helpers
 * that map EnemyKind and RareId ranges to water-region families, roles and definitions. Most
 * attacks follow one sequence: aim flat at the player, call BeginAttack, scale the windup by
 * ElyRule.WindupMul, and store a Telegraph in tg whose callback deals the hit through ShHit and
 * sets st to S.Recover. The attack then arms its cooldown fields. Paired dives move through shDive
 * values 0, 1 and 2 across KoiTwinDive, KoiDiveCheck and KoiDiveGo. The Ferry vault splits its
 * work between FerryRun on the warden and ShVault on the ally.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Plans a paired dive with shPartner and writes the plan into both enemies' fields. It
        /// returns true only when a pair of reachable spots 10 units from the player is found.
        /// </summary>
        bool KoiTwinDive(Player p)
        {
            Enemy a = shPartner;
            // Both enemies must pass every gate: an idle, awake partner that is chasing and not
            // itself marked lonely.
            if (shLonely || a == null || a.dead || a.puppet || !a.ShNight || a.shLonely || a.busy || a.st != S.Chase) return false;
            // Only one side of the pair plans. The enemy with the larger netId backs off, unless
            // the partner's netId is 0.
            if (netId > a.netId && a.netId != 0) return false;
            if (Time.time < shTwinNext || Time.time < a.shTwinNext || !ElyRule.SignatureAllowed(this) || !ElyRule.SignatureAllowed(a) || a.elyDawnstruck) return false;
            // The partner must be within 20 units of the player, since 400 is 20 squared.
            if (!AttackTokens.HeavyFree(this) || (a.Pos - p.Pos).sqrMagnitude > 400f) return false;
            Vector3 hero = p.Pos; hero.y = 0f;
            Vector3 from = Pos - hero; from.y = 0f;
            // When this enemy stands on the player's flat position, forward is used so that Atan2
            // still gets a direction.
            if (from.sqrMagnitude < 0.01f) from = Vector3.forward;
            // baseAng is the yaw in degrees from the player toward this enemy, with 0 along +z.
            float baseAng = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            Vector3 his = a.Pos - hero; his.y = 0f;
            // The cross product's y sign tells which side of this enemy the partner is on. Adding
            // 90*sgn to the angle then puts the partner's spot on that same side. For example,
            // from=(0,0,1) and his=(1,0,0) give y=1, so the partner's spot is rotated +90 degrees
            // toward +x.
            float sgn = Vector3.Cross(from, his).y >= 0f ? 1f : -1f;
            for (int i = 0; i < 5; i++)
            { // wide, then either flank; skip unwalkable/cut-off pairs
                // Trace of the offset: i=0 gives 0, i=1 gives +30, i=2 gives -30, i=3 gives +60
                // and i=4 gives -60. This tries the angle straight toward this enemy first, then
                // alternates flanks.
                float ang = baseAng + (i == 0 ? 0f : (i % 2 == 1 ? 1f : -1f) * 30f * ((i + 1) / 2));
                Vector3 at = hero + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * 10f;
                // The partner's spot is 90 degrees around the player from this enemy's spot, at
                // the same 10-unit radius.
                Vector3 far = hero + Quaternion.Euler(0f, ang + 90f * sgn, 0f) * Vector3.forward * 10f;
                if (!KoiDiveSpot(at, hero) || !KoiDiveSpot(far, hero)) continue;
                // Both enemies share the same next-try time and a 2-second deadline, so neither
                // starts another twin dive on its own in the meantime.
                shTwinNext = a.shTwinNext = Time.time + RmWideAfter;
                shDiveDeadline = a.shDiveDeadline = Time.time + 2f;
                // shDive=1 marks the move-to-spot phase. Only this enemy is the leader, and its
                // KoiDiveCheck later launches both.
                shDive = 1; shDiveAt = at; shDiveLeader = true;
                a.shDive = 1; a.shDiveAt = far; a.shDiveLeader = false;
                return true;
            }
            // Only this enemy's retry time is pushed back 3 seconds. The partner's shTwinNext is
            // left unchanged.
            shTwinNext = Time.time + 3f; // try again shortly
            return false;
        }
        /// <summary>
        /// A spot fails if it is not walkable or lies in a safe zone. When Nav.SafeOn, it also
        /// fails if it is not open for navSize or has no open line to the player.
        /// </summary>
        bool KoiDiveSpot(Vector3 at, Vector3 hero) // reachable and the hit line can be walked
        {
            if (!World.Walkable(at) || World.InSafeZone(at)) return false;
            if (Nav.SafeOn && (!Nav.Open(at, navSize) || !Nav.LineOpen(at, hero, navSize))) return false;
            return true;
        }
        /// <summary>
        /// Waits until both enemies are within 1.2 units of their spots on the flat plane and both
        /// are ready. It then takes one heavy token and launches both dives against the same player
        /// position.
        /// </summary>
        void KoiDiveCheck(Player p)
        {
            Enemy a = shPartner;
            // An abort only clears this enemy's state. A partner already past shDive 1 keeps
            // running its own dive.
            if (a == null || a.dead || a.shDive != 1 || a.puppet) { KoiDiveAbort(); return; } // partner died or stalled
            Vector3 d1 = shDiveAt - Pos; Vector3 d2 = a.shDiveAt - a.Pos;
            d1.y = 0f; d2.y = 0f;
            if (d1.sqrMagnitude > 1.2f * 1.2f || d2.sqrMagnitude > 1.2f * 1.2f) return; // not there yet
            if (!ShReadyFor() || !a.ShReadyFor()) return; // not ready yet: both wait
            Vector3 hero = p.Pos; hero.y = 0f;
            // Both dives use the larger windup multiplier so their telegraphs fire together. For
            // example, 1.0 and 1.25 give both a 1.125-second windup, and the token is held for
            // 1.425 seconds.
            float wm = Mathf.Max(ElyRule.WindupMul(this), ElyRule.WindupMul(a));
            AttackTokens.TakeHeavy(this, 0.9f * wm + 0.3f);
            KoiDiveGo(hero, wm);
            a.KoiDiveGo(hero, wm);
        }
        /// <summary>
        /// The same readiness test is applied to the partner through a.ShReadyFor(), so both must
        /// be free to attack.
        /// </summary>
        bool ShReadyFor() { return !busy && !dead && !Stunned && !elyDawnstruck && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this); }
        /// <summary>
        /// Starts one dive. The origin and direction are captured now, so the hit rectangle stays
        /// where it was telegraphed even if the enemy moves during the windup.
        /// </summary>
        void KoiDiveGo(Vector3 hero, float wm)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(hero - o);
            float len = 10f;
            // The run is capped at 10 units but never shorter than 4. An open length of 2.5 gives
            // 4, 7 gives 7, and 15 gives 10.
            if (Nav.SafeOn) len = Mathf.Max(4f, Mathf.Min(len, Nav.OpenLength(o, d, len, navSize))); // open run, never shorter than 4
            BeginAttack(d);
            // shDive=2 marks a committed dive. From here KoiDiveAbort no longer resets it.
            shDive = 2;
            float tw = 0.9f * wm;
            shDiveDeadline = Time.time + tw + 1.2f;
            tg = Telegraph.Rect(o, d, len, 1.6f, tw, ShCol, delegate
            {
                Combat.Rect(o, d, len, 1.6f, Team.Enemy, delegate (Unit u) { ShHit(u, 1.2f, d, 4f); });
                Fx.FireSpray(o + Vector3.up * 0.6f, d, 8, 12f, 0.2f, 0.18f);
                // The dash stops one body radius short of the rectangle's end. The length is
                // clamped at 0, and ShDash skips runs of 0.01 or less.
                StartCoroutine(KoiDiveRun(d, Mathf.Max(0f, len - radius)));
                Snd("dash", 0.5f, 0.08f);
            }, this);
            atkCd = tw + 0.8f;
        }
        IEnumerator KoiDiveRun(Vector3 d, float len)
        {
            // shDiveUntil covers a 0.6-second window that outlasts the 0.3-second dash.
            shDiveUntil = Time.time + 0.6f;
            yield return ShDash(d, len, 0.3f);
            shDive = 0;
            // shDive returns to 0 even if the enemy died, but st is only changed for a living
            // enemy.
            if (!dead) { st = S.Recover; t = 0f; }
        }
        void KoiDiveAbort()
        {
            // Clears the dive only while shDive is 1, which is the move-to-spot phase. A dive at 2
            // is left to finish.
            if (shDive == 1) shDive = 0; // never ran: free to chase
            shDiveLeader = false;
        }
        // Ferry-Warden: vaults a hurt ally nearby away from the hero, at most
        // every 2.5s.
        void FerryTick(bool night)
        {
            // Runs only by day. The night argument true ends it at once, and so does a pending
            // shCdD cooldown.
            if (night || busy || dead || Stunned || shCdD > 0f || ShHeld) return;
            if (st != S.Chase && st != S.Recover) return;
            if (!ElyRule.CanStartAttack(this) || ElyTurn.HoldsAttacks(this) || elyDawnstruck) return;
            Enemy ally = FerryAlly(false);
            if (ally) FerryStart(ally);
        }
        /// <summary>
        /// The search radius is 10 units, since 100 is 10 squared. With any false, an ally counts
        /// as hurt only below 40% of its HP.
        /// </summary>
        Enemy FerryAlly(bool any) // closest hurt ally; any = also healthy and idle ones
        {
            Enemy best = null; float bd = float.MaxValue;
            for (int i = 0; i < Active.Count; i++)
            {
                // Skips allies that have shVaulted set. FerryStart sets this flag on every ally it
                // picks.
                Enemy e = Active[i]; if (!ElyEcoPartner(e) || e.rare || e.shVaulted || e.busy || e.airborne || e.Stunned || ElyTurn.Busy(e)) continue;
                if (e.kind == EnemyKind.FerryWarden && e == this) continue;
                if (e.st != S.Chase && e.st != S.Recover && !(any && e.st == S.Idle)) continue;
                if (!any && e.HpFrac >= 0.4f) continue;
                // The strict comparison keeps the first ally found when two are at the same
                // distance.
                float d = (e.Pos - Pos).sqrMagnitude; if (d > 100f || d >= bd) continue; bd = d; best = e;
            }
            return best;
        }
        void FerryStart(Enemy ally)
        {
            if (!ally) return;
            // The flag is set before the coroutine starts, so FerryAlly skips this ally from now
            // on.
            ally.shVaulted = true;
            shCdD = 2.5f;
            StartCoroutine(FerryRun(ally));
        }
        /// <summary>
        /// Runs on the warden. It telegraphs a line to the ally, waits out the windup, then starts
        /// ShVault on the ally with a destination away from the player.
        /// </summary>
        IEnumerator FerryRun(Enemy ally)
        {
            busy = true;
            BeginAttack((ally.Pos - Pos));
            float w = 0.9f * ElyRule.WindupMul(this);
            shFerryUntil = Time.time + w;
            // The warden's HP at windup start is passed to ShVault, which measures how much damage
            // the warden took since then.
            shFerryHp0 = hp;
            // Cleared so that ShVault only reads a shFerryBy value set after this point.
            shFerryBy = null;
            Vector3 src = Pos;
            Vector3 lineD = Flat(ally.Pos - src);
            float lineLen = Mathf.Max(1f, (ally.Pos - src).magnitude);
            Enemy prevAt = Updating;
            Updating = null;
            // Updating is set to null only for this Telegraph call and is put back in the finally
            // block, even if the call throws. ShNoop is passed as the callback, so the telegraph
            // deals no hit.
            try { Telegraph.Rect(src, lineD, lineLen, 0.6f, w, Art.Hex("fff4d6"), ShNoop); }
            finally { Updating = prevAt; }
            Snd("chime", 0.3f, 0.08f);
            float e = 0f;
            // The windup ends early if the warden dies or is stunned, or if the ally is destroyed
            // or dead.
            while (e < w && !dead && !Stunned && ally && !ally.dead) { e += Time.deltaTime; yield return null; }
            shFerryUntil = 0f;
            shAnswerUntil = Time.time + VesselLungeTime;
            if (dead || Stunned || !ally || ally.dead) { ShEnd(); yield break; }
            Player p = Player.I;
            // Pushes the ally away from the player. When there is no Player.I, it pushes away from
            // the warden instead.
            Vector3 fromHero = p ? Flat(ally.Pos - p.Pos) : Flat(ally.Pos - Pos);
            Vector3 fromHome = Flat(ElyTurn.HomeOf(ally) - ally.Pos);
            // Blends 30% toward the ally's home. If the blend collapses to near zero, the next
            // line falls back to the direction away from the player.
            Vector3 dir = Vector3.Slerp(fromHero, fromHome, 0.3f);
            dir.y = 0f; dir = dir.sqrMagnitude > 0.001f ? dir.normalized : fromHero;
            Vector3 dest = ally.Pos + dir * 8f; dest.y = 0f;
            if (Nav.SafeOn) dest = Nav.ClampTeleport(ally.Pos, dest, ally.navSize);
            // The coroutine runs on the ally, so the vault goes on after ShEnd frees the warden.
            // The threshold is a LiveConfig fraction times the warden's maxHp; for example, 0.03
            // of 200 HP is 6.
            ally.StartCoroutine(ally.ShVault(this, dest, shFerryHp0, LiveConfig.F("ely.ferry.answer", 0.03f, 0.01f, 0.06f) * maxHp));
            ShEnd();
        }
        static void ShNothing() { }
        /// <summary>
        /// Runs on the ally. It is a 0.9-second arc to dest, and a check made once at 0.15 seconds
        /// can turn it into a short drop followed by a stun.
        /// </summary>
        IEnumerator ShVault(Enemy warden, Vector3 dest, float hp0, float threshold)
        {
            busy = true;
            Vector3 from = Pos;
            // Keeps invulnerability for at least the 0.9-second arc. A failed vault clears it
            // early.
            invuln = Mathf.Max(invuln, 0.9f);
            bool decided = false, failed = false;
            Vector3 drop = Pos;
            float e2 = 0f;
            ElyShallowsRig myRig = crig as ElyShallowsRig;
            Fx.Dust(Pos, 8, 2.4f, Game.CurrentMapDust); // take-off puff
            while (e2 < 0.9f && !dead)
            {
                e2 += Time.deltaTime;
                if (!decided && e2 >= 0.15f)
                {
                    decided = true; // damage the warden took decides once, early in the vault
                    // The vault fails if the warden is gone or dead, or if it lost at least
                    // threshold HP since its windup. With hp0=100, a warden at 93 HP and threshold
                    // 6, the loss of 7 makes it fail.
                    failed = !warden || warden.dead || (hp0 - warden.hp) >= threshold;
                    if (failed)
                    {
                        Unit by = warden ? warden.shFerryBy : null;
                        // The drop is measured from the source in shFerryBy, then the local
                        // player, then the ally's own position.
                        Vector3 src = by ? by.Pos : Player.I ? Player.I.Pos : Pos;
                        Vector3 fd = Flat(Pos - src);
                        // The drop point is src moved along the flat direction from src toward the
                        // ally, scaled by 1.6.
                        drop = src + fd * 1.6f; drop.y = 0f;
                        if (Nav.SafeOn) drop = Nav.ClampTeleport(Pos, drop, navSize);
                        if (warden && !warden.dead) warden.shFailUntil = Time.time + 1.5f;
                        invuln = 0f;
                        break; // the drop takes over below
                    }
                }
                float u = Mathf.Clamp01(e2 / 0.9f);
                // Smoothstep easing: u=0.25 gives about 0.156, u=0.5 gives 0.5, and u=1 gives 1.
                float sp = u * u * (3f - 2f * u); // smoothstep
                // Each frame moves by the difference toward the eased target point, so a collision
                // in World.Move can leave the ally short of dest.
                transform.position = World.Move(Pos, Vector3.Lerp(from, dest, sp) - Pos, radius, out _);
                // air follows the square root of sin(pi*u). It is 0 at both ends, peaks at 1 at
                // the midpoint, and rises faster than a plain sine.
                if (myRig) { myRig.arcHeight = 2.2f; myRig.air = Mathf.Sqrt(Mathf.Sin(u * Mathf.PI)); }
                yield return null;
            }
            if (failed && !dead)
            {
                Vector3 p0 = Pos;
                float e3 = 0f;
                while (e3 < SquashDur && !dead)
                {
                    e3 += Time.deltaTime;
                    float u = Mathf.Clamp01(e3 / SquashDur);
                    // Slides linearly from wherever the arc stopped to the drop point over
                    // SquashDur, while air falls at 5 per second.
                    transform.position = World.Move(Pos, Vector3.Lerp(p0, drop, u) - Pos, radius, out _);
                    if (myRig) myRig.air = Mathf.Max(0f, myRig.air - Time.deltaTime * 5f);
                    yield return null;
                }
                staggerT = Mathf.Max(staggerT, 1.5f);
                stunT = Mathf.Max(stunT, 1.5f);
                Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust); Snd("thud", 0.45f, 0.08f);
            }
            else if (!dead)
            {
                Fx.Dust(Pos, 6, 2f, Game.CurrentMapDust); if (ShWater(Pos)) RingWave.Spawn(new Vector3(Pos.x, 0.02f, Pos.z), new Color(0.6f, 0.68f, 0.74f) * 0.6f, 2f, 0.6f, 0.14f, 0.5f);
            }
            if (myRig) myRig.air = 0f;
            invuln = 0f;
            busy = false;
            // st is moved to S.Recover only after a successful vault that leaves st at S.Windup.
            if (!dead && !failed && st == S.Windup) { st = S.Recover; t = 0f; }
        }
        void FerryChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Movement comes from Kite with the values 4.5 and 9. Standing on a ford multiplies
            // the speed by TallyWalk.
            desired = Kite(to, dist, 4.5f, 9f, dt, ref spdMul);
            if (shOnFord) spdMul *= TallyWalk; // ford moving bonus
            if (!ShReady) return;
            // The sweep is checked first. Within 4 units plus the player's radius it wins over the
            // hook.
            if (shCdB <= 0f && dist <= 4f + p.radius && BeyondToken())
            { FerrySweep(p); return; }
            bool gaff = ShNight;
            // The hook needs at least 3.5 units of distance. Its reach is 11 by day, or
            // RmWideAfter at night, when it becomes the gaff variant. It also needs an open
            // NavSize.S line to the player.
            if (shCdA <= 0f && dist >= 3.5f && (dist <= (gaff ? RmWideAfter : 11f) && ElyRule.DisableFree(p) && AttackTokens.HeavyFree(this))
                && Nav.LineOpen(Pos, p.Pos, NavSize.S, !World.MaskBlocksShots) && BeyondToken()) FerryHook(p, gaff);
        }
        bool FerryHook(Player p, bool gaff)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = gaff ? RmWideAfter : 11f;
            // When the open run is shorter than 4 units, no attack starts and the hook retries
            // after 1.5 seconds instead of its normal 7.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S)); // longest open run, capped at the aim distance
            if (len < 4f) { shCdA = 1.5f; return false; }
            BeginAttack(d);
            float w = 0.8f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            // Status 6 marks the gaff and 5 the plain hook. ShHit uses either value to start
            // ShallowsHook on the local player.
            int status = gaff ? 6 : 5;
            Net.ElyMirrorStatus(this, status, 0f, gaff ? 1f : 0.5f);
            tg = Telegraph.Rect(o, d, len, 1f, w, ShCol, delegate
            {
                Fx.Burst(o + d * (len * 0.5f) + Vector3.up * 0.5f, gaff ? Art.Hex("ffb04a") : Art.Hex("e8e0d0"), 6, 3f, 0.07f, 0.3f, 0.2f);
                // The hit direction is -d, back toward the Ferry, with zero knockback.
                Combat.Rect(o, d, len, 1f, Team.Enemy, delegate (Unit u) { ShHit(u, gaff ? 0.8f : 0.7f, -d, 0f, status); });
                Snd("dash", 0.45f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            shCdA = 7f;
            atkCd = w + 0.5f;
            return true;
        }
        void FerrySweep(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = 0.6f * ElyRule.WindupMul(this);
            // A 120-degree cone of 4 units with a 0.6-times windup. The cooldown is 4 seconds plus
            // VesselBlowTime of recovery.
            tg = Telegraph.Cone(o, d, 4f, 120f, w, ShCol, delegate
            {
                SlashFx.Spawn(o + Vector3.up, d, 3.6f, 120f, ShNight ? Art.Hex("ffb04a") : Art.Hex("e8e0d0"), 1f, 0.16f, 1.2f, 0f);
                Combat.Cone(o, d, 4f, 120f, Team.Enemy, delegate (Unit u) { ShHit(u, 0.9f, d, 4f); });
                Snd("dash", 0.45f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            shCdB = 4f;
            atkCd = w + VesselBlowTime;
        }
        // Hippo flavor--day: wide yawn + short charge; night: ground slam,
        // fire breath, and a longer submerged charge when on shallows.
        void HippoChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // By day, only the yawn and a plain charge of 4 to 8 units are tried. At night the
            // priority is slam, then breath, then charge.
            desired = Approach(to, dist, 3f, dt, ref spdMul);
            if (!ShReady) return;
            if (!ShNight)
            {
                if (shCdA <= 0f && dist <= 5f + p.radius * 0.5f && BeyondToken())
                { HippoYawn(p); return; }
                if (shCdB <= 0f && dist >= 4f && dist <= 8f && BeyondToken())
                { HippoCharge(p, false); return; }
                return;
            }
            if (shCdD <= 0f && dist <= 3.6f + p.radius && BeyondToken()) { HippoSlam(); return; }
            if (shCdC <= 0f && dist <= 6f && AttackTokens.HeavyFree(this) && BeyondToken()) { HippoBreath(p); return; }
            if (shCdB <= 0f && dist >= 4f && dist <= RmWideAfter)
            {
                // On shallows the night charge is submerged, reaches up to RmWideAfter and needs a
                // free heavy token. Off shallows it stays a plain charge limited to 8 units.
                if (shOnShallows) { if (AttackTokens.HeavyFree(this) && BeyondToken()) HippoCharge(p, true); }
                else if (dist <= 8f && BeyondToken()) HippoCharge(p, false);
            }
        }

        void HippoYawn(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = 1.0f * ElyRule.WindupMul(this);
            // The jaw stays open through the windup and is closed in the telegraph callback.
            if (shRig) shRig.jawOpen = 1f;
            Net.ElyMirrorStatus(this, 1, 0.2f, 2.5f);
            tg = Telegraph.Cone(o, d, 5f, 70f, w, ShCol, delegate
            {
                if (shRig) shRig.jawOpen = 0f;
                Fx.Burst(o + d * 1.8f + Vector3.up * TallyWalk, Art.Hex("e8e0f0"), 8, 3f, 0.1f, 0.8f, 0.2f);
                // A light hit: 0.6 times dmg and knockback 1, plus a 0.2 slow for 2.5 seconds.
                Combat.Cone(o, d, 5f, 70f, Team.Enemy, delegate (Unit u) { ShHit(u, 0.6f, d, 1f, 0, 0.2f, 2.5f); });
                Snd("magic", 0.3f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            shCdA = 6f;
            atkCd = w + 0.4f;
        }
        /// <summary>
        /// The submerged variant uses reach RmWideAfter, width 2.8, damage 1.4 times dmg and a
        /// 9-second cooldown. The plain one uses 8, 2.4, TallyWalk and 8 seconds.
        /// </summary>
        bool HippoCharge(Player p, bool submerge)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = submerge ? RmWideAfter : 8f;
            float wd = submerge ? 2.8f : 2.4f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize)); // longest open run, capped at the aim distance
            // A run shorter than 3 units cancels the charge and retries after 1.5 seconds, with no
            // windup started.
            if (len < 3f) { shCdB = 1.5f; return false; }
            BeginAttack(d);
            float w = 1.0f * ElyRule.WindupMul(this);
            if (submerge) AttackTokens.TakeHeavy(this, w); // the submerged run holds the heavy token
            if (shRig) shRig.sink = submerge ? 1f : 0f;
            float mul = submerge ? 1.4f : TallyWalk;
            tg = Telegraph.Rect(o, d, len, wd, w, ShCol, delegate
            {
                Combat.Rect(o, d, len, wd, Team.Enemy, delegate (Unit u) { ShHit(u, mul, d, 5f); });
                if (ShWater(o)) RingWave.Spawn(new Vector3(o.x, 0.02f, o.z), new Color(0.6f, 0.68f, 0.74f) * 0.6f, 2.4f, 0.5f, 0.16f, 0.6f);
                StartCoroutine(HippoChargeRun(d, Mathf.Max(0f, len - radius)));
                Snd("heavy", 0.5f, 0.08f);
            }, this);
            shCdB = submerge ? 9f : 8f;
            atkCd = w + 0.6f;
            return true;
        }
        IEnumerator HippoChargeRun(Vector3 d, float len)
        {
            // The sink pose set in HippoCharge is cleared only after the dash ends.
            yield return ShDash(d, len, VesselBlowTime);
            if (shRig) shRig.sink = 0f;
            Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust);
            if (!dead) { st = S.Recover; t = 0f; }
        }
        void HippoBreath(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = 1.1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            // shBreathUntil marks the windup window, and HippoGag resets it with shGagN. The
            // telegraph callback clears it when the breath fires.
            shBreathUntil = Time.time + w;
            shGagN = 0;
            if (shRig) shRig.jawOpen = 1f;
            tg = Telegraph.Cone(o, d, 6f, 60f, w, ShCol, delegate
            {
                shBreathUntil = 0f;
                if (shRig) shRig.jawOpen = 0f;
                Fx.FireSpray(o + d * 1.8f + Vector3.up * 1.3f, d, 14, 12f, VesselBlowTime, 0.22f);
                // Adds a 3-second burn. ShHit derives the burn rate from the hit amount when the
                // hit has none.
                Combat.Cone(o, d, 6f, 60f, Team.Enemy, delegate (Unit u) { ShHit(u, 1.4f, d, 3f, 0, 0f, 0f, 0f, 3); });
                Snd("fire", 0.55f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            shCdC = 7f;
            atkCd = w + 0.5f;
        }
        void HippoGag() // cancels the breath: jaws shut, stun, 1.5s gag lock
        {
            shBreathUntil = 0f; shGagN = 0;
            // Destroys the game object of the pending telegraph held in tg.
            if (tg) Object.Destroy(tg.gameObject);
            if (shRig) shRig.jawOpen = 0f;
            stunT = Mathf.Max(stunT, 1.5f);
            shGagUntil = Time.time + 1.5f;
            ShKit();
            st = S.Recover; t = 0f;
            Fx.Steam(Pos + transform.forward * 1.6f + Vector3.up * TallyWalk, 6, 0.4f);
            Fx.Burst(Pos + transform.forward * 1.6f + Vector3.up * TallyWalk, Art.Hex("ffb04a"), 6, 2.4f, 0.08f, 0.4f, 0.6f);
            Snd("block", 0.45f, 0.08f);
        }
        void HippoSlam()
        {
            // Aims along the current facing, not at the player. The slam lands 0.8 units ahead of
            // the Hippo.
            BeginAttack(transform.forward);
            Vector3 at = Pos + transform.forward * 0.8f; at.y = 0f;
            if (Nav.SafeOn) at = Nav.ClampTeleport(Pos, at, NavSize.S);
            float w = TallyWalk * ElyRule.WindupMul(this);
            if (shRig) shRig.rear = 1f; // rears up during windup, slams down
            tg = Telegraph.Circle(at, 3.6f, w, ShCol, delegate
            {
                if (shRig) shRig.rear = 0f;
                ImpactFlash.Spawn(at + Vector3.up * 0.5f, ShNight ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 1.6f, 0.12f);
                Fx.Dust(at, 16, 4f, Game.CurrentMapDust);
                if (ShWater(at)) RingWave.Spawn(new Vector3(at.x, 0.02f, at.z), new Color(0.6f, 0.68f, 0.74f) * 0.6f, 4f, 0.6f, 0.2f, 1.2f);
                // Knockback points from the slam center to each unit hit, so everyone is pushed
                // outward.
                Combat.Circle(at, 3.6f, Team.Enemy, delegate (Unit u) { ShHit(u, 1.5f, u.Pos - at, 6f); });
                Snd("heavy", 0.6f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            shCdD = 8f;
            atkCd = w + 0.6f;
        }
        /// <summary>
        /// Builds a hit worth dmg*mul and merges extra effects, keeping the larger of the existing
        /// value and the given value for each.
        /// </summary>
        bool ShHit(Unit u, float mul, Vector3 dir, float knock, int status = 0, float slow = 0f, float slowDur = 0f, float root = 0f, float burnSecs = 0f)
        {
            if (!u) return false;
            var hit = BuildDealDamageHit(u, dmg * mul, dir, knock, 0f);
            hit.dir = dir;
            if (slowDur > 0f) { hit.slow = Mathf.Max(hit.slow, slow); hit.slowDur = Mathf.Max(hit.slowDur, slowDur); }
            if (root > 0f) hit.root = Mathf.Max(hit.root, root);
            // The burn rate is only filled in when the hit has none. For example, an amount of 20
            // gives 3 per second for burnSecs.
            if (burnSecs > 0f) { if (hit.burnDps <= 0f) hit.burnDps = hit.amount * 0.15f; hit.burnDur = Mathf.Max(hit.burnDur, burnSecs); }
            bool ok = u.Damage(hit);
            // a landed hook on the local player starts the pull
            if (ok && (status == 5 || status == 6) && u == Player.I) ShallowsHook.Begin(Player.I, status, Pos);
            return ok;
        }
        IEnumerator ShDash(Vector3 dir, float len, float secs) // forward run, stops on a wall
        {
            // A near-zero length returns before busy is set, so busy is left unchanged.
            if (len <= 0.01f) yield break;
            busy = true;
            float e = 0f;
            Vector3 from = Pos;
            // Moves linearly along dir over secs and stops on the first frame that World.Move
            // reports a hit.
            while (e < secs && !dead) { e += Time.deltaTime; Vector3 target = from + dir * len * Mathf.Clamp01(e / secs); transform.position = World.Move(Pos, target - Pos, radius, out bool hit); if (hit) break; yield return null; }
            busy = false;
        }
        void ShEnd()
        {
            busy = false;
            // Resets every rig pose field used by these attacks, so an interrupted attack leaves
            // no open jaw, rear or sink pose behind.
            if (shRig) { shRig.air = 0f; shRig.arcHeight = 2.4f; shRig.jawOpen = 0f; shRig.rear = 0f; shRig.sink = 0f; }
            if (!dead) { st = S.Recover; t = 0f; }
        }
        // Burn tick of a wake: a fraction of the source's damage (or the fallback
        // when the source is gone), as unblockable fire with no knockback.
        internal static Hit ShWakeTick(Enemy src, Player p, float fallback)
        {
            // A live source yields 15% of its dmg through its own hit builder, with a zero
            // direction. Otherwise a bare Hit carries the fallback amount.
            Hit h = src && !src.dead
                ? src.BuildDealDamageHit(p, src.dmg * 0.15f, Vector3.zero, 0f, 0f)
                : new Hit { amount = fallback };
            h.knock = 0f; h.isDot = true; h.unblockable = true; h.element = Element.Fire;
            // Burn fields are cleared so that a tick never starts another burn.
            h.burnDps = 0f; h.burnDur = 0f; h.sfx = "";
            return h;
        }
        /// <summary>
        /// Always returns false, whatever attack name is given.
        /// </summary>
        bool ShallowsQaFire(string attack) { return false; }

        /// <summary>
        /// Relies on the water-region kinds being declared contiguously from Puffseed to
        /// Lanternbearer in EnemyKind.
        /// </summary>
        public static bool IsElyKind(EnemyKind k) { return k >= EnemyKind.Puffseed && k <= EnemyKind.Lanternbearer; }
        public bool IsEly { get { return IsElyKind(kind); } }
        /// <summary>
        /// Same contiguity rule for RareId: every rare declared between Thistlemane and VesperBride
        /// counts as a water-region rare.
        /// </summary>
        public static bool IsElyRare(RareId r) { return r >= RareId.Thistlemane && r <= RareId.VesperBride; }
        /// <summary>
        /// Families are fixed-size runs of kinds counted from Puffseed: four each for Meadow,
        /// Shallows, Blades, Lotus, Lattice, Door and Brink (offsets 0-27), two for Roamers
        /// (28-29), and every later kind up to Lanternbearer is Born. Reordering or inserting
        /// EnemyKind values shifts every family after the change.
        /// </summary>
        public static ElyFamily ElyFamilyOf(EnemyKind k) { if (!IsElyKind(k)) return ElyFamily.None; int i=(int)k-(int)EnemyKind.Puffseed; if(i<4)return ElyFamily.Meadow;if(i<8)return ElyFamily.Shallows;if(i<12)return ElyFamily.Blades;if(i<16)return ElyFamily.Lotus;if(i<20)return ElyFamily.Lattice;if(i<24)return ElyFamily.Door;if(i<28)return ElyFamily.Brink;if(i<30)return ElyFamily.Roamers;return ElyFamily.Born; }
        public ElyFamily ElyFam { get { return ElyFamilyOf(kind); } }
        /// <summary>
        /// A rare in the water-region rare range becomes Bride for VesperBride and Rare otherwise.
        /// Every other enemy takes its role from ElyNightOf, whose return value is ignored.
        /// </summary>
        public ElyRole ElyRoleOf { get { if (rare&&IsElyRare(rareId)) return rareId==RareId.VesperBride?ElyRole.Bride:ElyRole.Rare; ElyNightDef _nd; ElyNightOf(kind,out _nd); return _nd.role; } }
        /// <summary>
        /// Dispatches on the family from ElyFamilyOf. When the family's definition reports false,
        /// it falls back to ElyFallbackDef. Kinds outside the water range get default(EnemyDef) and
        /// false.
        /// </summary>
        static bool ElyDef(EnemyKind k, out EnemyDef d) { if (!IsElyKind(k)) { d = default(EnemyDef); return false; } bool h=false; switch(ElyFamilyOf(k)){case ElyFamily.Meadow:h=MeadowDef(k,out d);break;case ElyFamily.Shallows:h=ShallowsDef(k,out d);break;case ElyFamily.Blades:h=BladesDef(k,out d);break;case ElyFamily.Lotus:h=LotusDef(k,out d);break;case ElyFamily.Lattice:h=LatticeDef(k,out d);break;case ElyFamily.Door:h=DoorDef(k,out d);break;case ElyFamily.Brink:h=BrinkDef(k,out d);break;case ElyFamily.Roamers:h=RoamersDef(k,out d);break;default:h=BornDef(k,out d);break;} if(h)return true;return ElyFallbackDef(k,out d); }
    }
}
