/*
 * Behaviour for three meadow enemy kinds, each split by MdNight into a day set and a night set.
 * The Chase methods run with the target, its direction and its distance. They write the wanted
 * movement and a speed factor through ref, then start at most one attack once its own cooldown
 * (mdCdA to mdCdD) has run down, the range fits and BeyondToken() allows it. Most attacks call
 * BeginAttack, start a Telegraph whose callback applies the hit through Combat and MdHit, and set
 * the cooldown and atkCd. The multi-step coroutine attacks set busy and finish through MdEnd.
 * Several methods scan the shared Active list to find allies to call, wake, plate, buff or launch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // ---------------- Puffseed ----------------
        void PuffChase(Player p, Vector3 to, float dist, float dt,
                       ref Vector3 desired, ref float spdMul)
        {
            // By day it closes to attackRange and puffs within 1.6 plus the player's radius plus
            // 0.3, the puff's own radius with some slack. The return keeps the night logic below
            // from also running.
            if (!MdNight) { desired = Approach(to, dist, attackRange, dt, ref spdMul); if (MdReady && mdCdA <= 0f && dist <= 1.6f + p.radius + 0.3f && BeyondToken()) PuffSeedPuff(); return; }
            // At night it backs off at 0.6 speed when closer than 1.6, and otherwise closes only
            // to 3.6, which holds it in latch range.
            if (dist < 1.6f) { desired = -to; spdMul = 0.6f; } else desired = Approach(to, dist, 3.6f, dt, ref spdMul);
            // The latch window runs from 1.4 to 5.2 plus the player's radius; with radius 0.5 that
            // is 1.4 to 5.7.
            if (MdReady && mdCdA <= 0f && dist >= 1.4f && dist <= 5.2f + p.radius && BeyondToken()) PuffLatch(p);
        }

        void PuffSeedPuff()
        {
            BeginAttack(transform.forward);
            var c = Pos; c.y = 0f;
            const float SeedTime = 0.55f;
            // The windup scales with WindupMul; with a multiplier of 1.2 it becomes 0.66 s.
            float w = SeedTime * ElyRule.WindupMul(this);
            if (mdRig) mdRig.raise = 1f;
            // Status code 1 is sent with 0.2 and 1.5, the same pair the blast later passes to
            // MdHit.
            Net.ElyMirrorStatus(this, 1, 0.2f, 1.5f);
            // The centre was captured before the telegraph, so the blast lands where the enemy
            // stood at windup even if it moves.
            tg = Telegraph.Circle(c, 1.6f, w, MdCol, () =>
            {
                if (mdRig) mdRig.raise = 0f;
                Fx.Burst(c + Vector3.up * 0.5f, Art.Hex("f2ead8"), 14, 3.2f, 0.09f, 0.8f, 0.35f);
                Combat.Circle(c, 1.6f, Team.Enemy, u => MdHit(u, 0.8f, u.Pos - c, 3f, 0.2f, 1.5f, 0));
                Snd("hit", 0.3f, 0.08f);
                // Recover with t reset starts the recovery timing once the hit resolves.
                st = S.Recover; t = 0f;
            }, this);
            // atkCd covers the windup plus 0.3 s, so no other attack starts while the telegraph is
            // pending.
            mdCdA = 3f; atkCd = w + 0.3f;
        }

        void PuffLatch(Player p)
        {
            var from = Pos;
            // The lunge direction is the flat direction to the player, captured once, so the hit
            // rectangle and the dash share it.
            Vector3 d = Flat(p.Pos - from);
            float len = 5f;
            // With Nav.SafeOn the lunge is trimmed to the open length along that direction.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(from, d, len, navSize));
            // With under 1.5 units of room the latch is abandoned, with a 1 s retry instead of the
            // full 4 s cooldown.
            if (len < 1.5f) { mdCdA = 1f; return; }
            BeginAttack(d);
            float w = 0.5f * ElyRule.WindupMul(this);
            if (mdRig) mdRig.raise = 1f;
            Net.ElyMirrorStatus(this, 2, 0f, 0f);
            tg = Telegraph.Rect(from, d, len, 1f, w, MdCol, () =>
            {
                if (mdRig) mdRig.raise = 0f;
                Combat.Rect(from, d, len, 1f, Team.Enemy, u => MdHit(u, 0.9f, d, 2f, 0f, 0f, 2));
                // The dash covers len minus the body radius, so the body ends at the rectangle's
                // far edge; Max keeps it from going negative.
                StartCoroutine(MdDash(d, Mathf.Max(0f, len - radius), 0.16f, 1.5f));
                Snd("dash", 0.35f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            mdCdA = 4f; atkCd = w + 0.5f;
        }

        /// <summary>
        /// A fire blast around this enemy that hits the player's team through MdHit and also
        /// damages nearby enemies directly. It sets no tg, state or cooldown.
        /// </summary>
        void MdBurrBurst()
        {
            var c = Pos; c.y = 0f;
            // The damage is fixed when the blast is set; dmg 20 with a multiplier of 1 gives 12.
            float amount = dmg * 0.6f * ElyRule.DamageMul(this);
            // self is captured so the callback can test whether this enemy has been destroyed
            // before it fires.
            var self = this;
            Telegraph.Circle(c, 1.6f, 0.5f, MdCol, () =>
            {
                Fx.Burst(c + Vector3.up * 0.5f, Art.Hex("ff8a2a"), 12, 4f, 0.08f, 0.5f, 0.6f);
                Combat.Circle(c, 1.6f, Team.Enemy, u => { if (self) self.MdHit(u, 0.6f, u.Pos - c, 3f, 0f, 0f, 0); });
                // Iterating backwards keeps the indices not yet visited valid if a damaged enemy
                // leaves Active during the loop.
                for (int i = Active.Count - 1; i >= 0; i--)
                {
                    var e = Active[i];
                    if (!e || e == self || e.dead || e.puppet || e.illusion || e.isProp || e.soulMode != SoulMode.None) continue;
                    Vector3 rel = e.Pos - c; rel.y = 0f;
                    // The reach includes the target's radius; a body of radius 0.5 is hit out to
                    // 2.1.
                    if (rel.magnitude > 1.6f + e.radius) continue;
                    // The source falls back to null if this enemy was destroyed while the
                    // telegraph ran.
                    e.Damage(new Hit { amount = amount, source = self ? self : null, dir = rel, knock = 2f, element = Element.Fire });
                }
                Snd("boom", 0.25f, 0.08f);
            }, this);
        }

        /// <summary>
        /// Spends this enemy to add one plate to the first night Mossward within 5 units that has
        /// fewer than 3. This is the first match in list order, not the nearest.
        /// </summary>
        void MdTryPlate()
        {
            for (int i = 0; i < Active.Count; i++)
            {
                var e = Active[i];
                if (!e || e.dead || e.puppet || e.kind != EnemyKind.Mossward || !e.MdNight || e.mdPlates >= 3 || e.illusion || e.soulMode != SoulMode.None) continue;
                if ((e.Pos - Pos).sqrMagnitude > 25f) continue;
                // If the lease is refused, the search stops entirely rather than trying other
                // Mosswards.
                if (!ElyEcoLease(e.Pos)) return;
                // MeadowKit is rerun after the plate count changes.
                e.mdPlates++; e.MeadowKit();
                Fx.Glow(e.Pos + Vector3.up * 2f, Art.Hex("ff8a2a"), 6, 0.6f, 0.8f, 0.08f, 0.6f);
                // MdGone is called on this enemy, the one that gave up the plate.
                MdGone(this, false);
                return;
            }
        }

        // ---------------- Mochihare ----------------
        void HareTick(bool night)
        {
            // The call to other hares only happens at night.
            if (!night) return;
            // Dropping to Idle or Return clears mdCalled, re-arming the call for the next
            // engagement.
            if (st == S.Idle || st == S.Return) { mdCalled = false; return; }
            var p = Target;
            if (mdCalled || !p || !ElyRule.SignatureAllowed(this) || busy) return;
            // mdCalled is set before the throttle and line checks, so a skipped call is not
            // retried until the hare idles again.
            mdCalled = true;
            // This skips the call within 20 s of the last one if this hare is still within 20
            // units (400 squared) of where it was made.
            if (Time.time - hareCallAt < 20f && (hareCallPos - Pos).sqrMagnitude < 400f) return;
            if (!Nav.LineOpen(Pos, p.Pos, navSize, false, true)) return;
            hareCallAt = Time.time; hareCallPos = Pos;
            Fx.Ring(Pos, Art.Hex("fff4d6"), 20f, 30, 9f, false, 0.12f);
            Snd("chime", 0.45f, 0.08f); Hud.Float(Pos + Vector3.up * 2.8f, "!", Art.Hex("ffd27a"), 1.3f);
            // slot staggers the relays; hares get 0.6 s, 1.4 s, 2.2 s and so on in list order. The
            // caller is not excluded, so it can take a slot too.
            int slot = 0;
            for (int i = 0; i < Active.Count; i++)
            {
                var e = Active[i];
                if (!e || e.dead || e.puppet || e.kind != EnemyKind.Mochihare || !e.MdNight) continue;
                if ((e.Pos - Pos).sqrMagnitude > 400f) continue;
                e.mdCalled = true;
                if (e.st == S.Idle || e.st == S.Return) e.Aggro();
                e.mdRelayAt = Time.time + 0.6f + 0.8f * slot++;
                // Min with zero forces mdCdC to be ready, so Moonfall is available at once.
                e.mdCdC = Mathf.Min(e.mdCdC, 0f);
            }
        }

        void MdMortar(float dt, bool night)
        {
            // At night or when dead the pounding stops at once; by day it eases out below.
            if (night || dead) { mdRig.pound = 0f; return; }
            Vector3 at; int slot;
            // Puppets count as standing when netCode is 0 and their speed is under about 0.55;
            // other enemies only when Idle.
            bool standing = puppet ? netCode == 0 && Velocity.sqrMagnitude < 0.3f : st == S.Idle;
            if (!standing || !MeadowProps.Mortar(this, MdBed, out at, out slot))
            { mdRig.pound = Mathf.MoveTowards(mdRig.pound, 0f, dt * 3f); return; }
            // Slot 0 stands 1.15 units to one side of the mortar and the other slot 1.15 to the
            // opposite side, 0.1 forward.
            var spot = at + new Vector3(slot == 0 ? -1.15f : 1.15f, 0f, 0.1f);
            var to = spot - Pos; to.y = 0f;
            if (!puppet)
            {
                // Steering goes through the wander target, with wanderT kept at least 1 so the
                // wander keeps heading there.
                wanderTarget = spot; wanderT = Mathf.Max(wanderT, 1f);
                // Within 0.5 units it turns toward the mortar's centre.
                if (to.sqrMagnitude < 0.25f)
                {
                    Vector3 f = Flat(at - Pos);
                    transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(f), dt * 6f);
                }
            }
            // The pound threshold (0.5 squared, about 0.71 units) is looser than the facing
            // threshold, so pounding can begin slightly before arrival.
            bool ready = to.sqrMagnitude < 0.5f;
            mdRig.pound = Mathf.MoveTowards(mdRig.pound, ready ? 1f : 0f, dt * 2f);
            // The rates are 1/0.9 and 1/1.2, so while mdHymnUntil is active the beat quickens.
            mdRig.poundRate = Time.time < mdHymnUntil ? 1.1111112f : 0.8333333f;
            // The two slots are half a cycle apart, so their pounds alternate.
            mdRig.SetPoundPhase(slot == 0 ? 0f : 0.5f);
        }

        void HareChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!MdNight)
            {
                if (!MdReady) return;
                // By day the bonk has priority at close range, and the hop pound covers 3.5 to 10.
                if (mdCdA <= 0f && dist <= 2.4f + p.radius && BeyondToken()) { HareBonk(p); return; }
                if (mdCdB <= 0f && dist > 3.5f && dist < 10f && BeyondToken()) StartCoroutine(HareHopPound(p));
                return;
            }
            // A relay scheduled by another hare's call fires Moonfall once its time passes,
            // ignoring mdCdC and BeyondToken; -1 consumes it.
            if (mdRelayAt > 0f && Time.time >= mdRelayAt && MdReady
                && dist > 2.5f && dist < 16f) { mdRelayAt = -1f; StartCoroutine(HareMoonfall(p)); return; }
            if (!MdReady) return;
            // HareBat returns false when it cannot launch, letting the other checks run.
            if (mdCdD <= 0f && dist >= 4f && dist <= 8f && HareBat(p)) return;
            if (mdCdC <= 0f && dist >= 4f && dist <= 14f && Nav.LineOpen(Pos, p.Pos, navSize, false, true) && BeyondToken()) { StartCoroutine(HareMoonfall(p)); return; }
            if (mdCdB <= 0f && dist <= 2.6f + p.radius + 0.2f && BeyondToken()) { StartCoroutine(HareSpin()); return; }
            if (mdCdA <= 0f && dist <= 3f + p.radius && BeyondToken()) HareEarSlash(p);
        }

        void HareBonk(Player p)
        {
            Vector3 f = Flat(p.Pos - Pos);
            BeginAttack(f);
            // The bonk lands 1.3 units ahead without moving the hare, then is clamped to where a
            // small body could teleport.
            Vector3 land = Pos + f * 1.3f; land.y = 0f;
            if (Nav.SafeOn) land = Nav.ClampTeleport(Pos, land, NavSize.S, false);
            float w = 0.6f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(land, 2f, w, MdCol, () =>
            {
                Fx.Dust(land, 8, 2.5f, Game.CurrentMapDust);
                Combat.Circle(land, 2f, Team.Enemy, u => MdHit(u, 1f, u.Pos - land, 3f, 0f, 0f, 0));
                Snd("hit", 0.45f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            mdCdA = 3f; atkCd = w + 0.3f;
        }

        System.Collections.IEnumerator HareHopPound(Player p)
        {
            busy = true; mdCdB = 6f;
            BeginAttack(p.Pos - Pos);
            const float w = 0.5f;
            const float hopHeight = 1.1f;
            // At most three hops; the loop stops early on death, stun, or the player being gone or
            // dead.
            for (int i = 0; i < 3 && !dead && p && !p.dead && !Stunned; i++)
            {
                var from = Pos;
                Vector3 a = Flat(p.Pos - from);
                // The hop length is the distance minus 0.7, clamped to 0.8–2.8; a player 5 away
                // gives 2.8, one 1.2 away gives 0.8.
                float d = Mathf.Clamp((p.Pos - from).magnitude - 0.7f, 0.8f, 2.8f);
                Vector3 land = from + a * d; land.y = 0f;
                if (Nav.SafeOn) land = Nav.ClampTeleport(from, land, navSize, false);
                transform.rotation = Quaternion.LookRotation(a);
                float wm = w * ElyRule.WindupMul(this);
                // done is set only by the telegraph callback. The wait loop also ends if the
                // telegraph object disappears, and then the hops stop.
                bool done = false;
                var hop = Telegraph.Circle(land, 1.6f, wm, MdCol, () =>
                {
                    done = true;
                    if (dead) return;
                    Fx.Dust(land, 7, 2.5f, Game.CurrentMapDust);
                    Combat.Circle(land, 1.6f, Team.Enemy, u => MdHit(u, 0.6f, u.Pos - land, 2f, 0f, 0f, 0));
                    Snd("hit", 0.3f, 0.08f);
                }, this);
                float e = 0f;
                while (!done && !dead && hop)
                {
                    e += Time.deltaTime; float k = Mathf.Clamp01(e / wm);
                    // World.Move steps toward the interpolated point with collision, so the hop
                    // may fall short of the landing.
                    transform.position = World.Move(Pos, Vector3.Lerp(from, land, k) - Pos, radius, out _);
                    // The air height follows sqrt(sin(kπ)): 0 at both ends and 1 at midflight,
                    // rising faster than a plain sine; k 0.25 gives about 0.84.
                    if (mdRig) { mdRig.arcHeight = hopHeight; mdRig.air = Mathf.Sqrt(Mathf.Sin(k * Mathf.PI)); }
                    yield return null;
                }
                if (mdRig) mdRig.air = 0f;
                if (!done) break;
                // A 0.1 s pause separates hops.
                e = 0f; while (e < 0.1f && !dead) { e += Time.deltaTime; yield return null; }
            }
            // MdEnd runs after every exit from the loop, clearing the state the coroutine began
            // with.
            MdEnd();
        }

        void HareEarSlash(Player p)
        {
            var origin = Pos; Vector3 d = Flat(p.Pos - origin);
            BeginAttack(d);
            float w = 0.5f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(origin, d, 3f, 90f, w, MdCol, () =>
            {
                SlashFx.Spawn(origin + Vector3.up * 1.4f, d, 2.6f, 90f, Art.Hex("ffd27a"), 1f, 0.14f, 1.4f, 0f);
                Combat.Cone(origin, d, 3f, 90f, Team.Enemy, u => MdHit(u, 0.9f, d, 2f, 0f, 0f, 0));
                Snd("dash", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            mdCdA = 2.5f; atkCd = w + 0.3f;
        }

        System.Collections.IEnumerator HareSpin()
        {
            busy = true; mdCdB = 6f;
            BeginAttack(transform.forward);
            float wm = ElyRule.WindupMul(this);
            for (int ph = 0; ph < 2 && !dead && !Stunned; ph++)
            {
                var c = Pos; c.y = 0f;
                // The first ring winds up for 0.7 s and the second for 0.5 s, both scaled.
                float w = (ph == 0 ? 0.7f : 0.5f) * wm;
                bool done = false;
                var ring = Telegraph.Circle(c, 2.6f, w, MdCol, () =>
                {
                    done = true;
                    if (dead) return;
                    Fx.Ring(c, Art.Hex("ffd27a"), 2.6f, 18, 5f, true, 0.12f);
                    Combat.Circle(c, 2.6f, Team.Enemy, u => MdHit(u, 1f, u.Pos - c, 3f, 0f, 0f, 0));
                    Snd("dash", 0.45f, 0.08f);
                }, this);
                float e = 0f;
                while (!done && !dead && ring)
                {
                    e += Time.deltaTime;
                    // The spin speeds from 120 to 900 across each windup.
                    if (mdRig) mdRig.spin = Mathf.Lerp(120f, 900f, Mathf.Clamp01(e / w));
                    yield return null;
                }
                if (!done) break;
            }
            MdEnd();
        }

        System.Collections.IEnumerator HareMoonfall(Player p)
        {
            busy = true; mdCdC = 7f;
            BeginAttack(p.Pos - Pos);
            float wm = ElyRule.WindupMul(this);
            const float CrouchDur = 0.3f;
            float e = 0f, crouchT = CrouchDur * wm;
            // The crouch fills from 0 to 1 over 0.3 s times WindupMul, and a stun cuts it short.
            while (e < crouchT && !dead && !Stunned)
            {
                e += Time.deltaTime;
                if (mdRig) mdRig.crouch = e / crouchT;
                yield return null;
            }
            if (dead || Stunned || !p || p.dead) { MdEnd(); yield break; }
            Vector3 land = p.Pos; land.y = 0f;
            if (Nav.SafeOn) land = Nav.ClampTeleport(Pos, land, navSize, false);
            float total = 0.6f * wm;
            float T = Time.time + total;
            // Landings are spaced at least 0.8 s after the previous planned one; with a previous
            // plan at 10.0 and T at 10.5, T moves to 10.8 and the airtime grows by 0.3.
            if (T < hareLandPlan + 0.8f) { total += hareLandPlan + 0.8f - T; T = hareLandPlan + 0.8f; }
            hareLandPlan = T;
            // invuln covers the whole airtime plus 0.15 s and is cleared on landing.
            mdAir = true; invuln = total + 0.15f;
            if (mdRig) { mdRig.crouch = 0f; mdRig.arcHeight = 14f; }
            Fx.Dust(Pos, 10, 3f, Game.CurrentMapDust); Snd("dash", 0.5f, 0.08f);
            bool done = false;
            const float MountDur = 0.55f;
            var shadow = Telegraph.Circle(land, 2.8f, total, MdCol, () =>
            {
                done = true;
                if (dead) return;
                // On landing the hare is placed at the nearest walkable point to the target and
                // resolved against its radius.
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
                mdAir = false; invuln = 0f;
                ImpactFlash.Spawn(land + Vector3.up * 0.4f, Art.Hex("ffd27a"), 1.2f, 0.12f, false);
                Fx.Dust(land, 14, 3.5f, Game.CurrentMapDust);
                Combat.Circle(land, 2.8f, Team.Enemy, u => MdHit(u, 1.4f, u.Pos - land, 4f, 0f, 0f, 0));
                Snd("heavy", MountDur, 0.08f);
            }, this);
            e = 0f;
            while (!done && !dead && shadow)
            {
                e += Time.deltaTime;
                const float FadeIn = 0.25f;
                const float FadeOut = 0.12f;
                // The air value fades in over 0.25 s and out over the last 0.12 s; with total 0.6
                // at e 0.54 it is 0.5.
                if (mdRig) mdRig.air = Mathf.Min(Mathf.Clamp01(e / FadeIn), Mathf.Clamp01((total - e) / FadeOut));
                yield return null;
            }
            // These are cleared again because the loop can end without the callback.
            mdAir = false; invuln = 0f;
            if (mdRig) mdRig.air = 0f;
            if (done && !dead)
            {
                const float PauseDur = 1.2f;
                // After a landing the hare stays crouched for 1.2 s, and MeadowKit runs before and
                // after the pause.
                mdCrouchUntil = Time.time + PauseDur; MeadowKit();
                e = 0f;
                while (e < PauseDur && !dead) { e += Time.deltaTime; if (mdRig) mdRig.crouch = 1f; yield return null; }
                MeadowKit();
            }
            MdEnd();
        }

        /// <summary>
        /// Launches the first night Puffseed within 4 units (16 squared) that is not busy toward
        /// the player, attributing the hit to that Puffseed.
        /// </summary>
        bool HareBat(Player p)
        {
            Enemy burr = null;
            for (int i = 0; i < Active.Count; i++)
            {
                var e = Active[i];
                if (!e || e == this || e.dead || e.puppet || e.busy) continue;
                if (e.kind != EnemyKind.Puffseed || !e.MdNight || e.soulMode != SoulMode.None) continue;
                if ((e.Pos - Pos).sqrMagnitude > 16f) continue;
                burr = e; break;
            }
            if (!burr || !BeyondToken()) return false;
            Vector3 o = burr.Pos; o.y = 0f;
            Vector3 d = Flat(p.Pos - o);
            float len = 8f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, burr.navSize));
            // With under 3 units of room the launch is cancelled, with a 2 s retry.
            if (len < 3f) { mdCdD = 2f; return false; }
            BeginAttack(burr.Pos - Pos);
            float w = 0.6f * ElyRule.WindupMul(this);
            // The Puffseed is stunned through the windup plus 0.05 s so it stays put until
            // launched.
            burr.stunT = Mathf.Max(burr.stunT, w + 0.05f);
            Net.ElyMirrorStatus(this, 2, 0f, 0f);
            tg = Telegraph.Rect(o, d, len, 1f, w, MdCol, () =>
            {
                // Recover is set before the check on the Puffseed, so the hare recovers even if it
                // died.
                st = S.Recover; t = 0f;
                Snd("hit", 0.5f, 0.08f);
                if (!burr || burr.dead) return;
                // The Puffseed is moved to len minus its radius along the lane, with collision.
                burr.transform.position = World.Move(burr.Pos, o + d * Mathf.Max(0f, len - burr.radius) - burr.Pos, burr.radius, out _);
                burr.stunT = Mathf.Max(burr.stunT, 1f);
                Fx.Glow(burr.Pos + Vector3.up * 0.4f, Art.Hex("ff8a2a"), 6, 0.4f, 0.6f, 0.08f, 0.4f);
                Combat.Rect(o, d, len, 1f, Team.Enemy, u => burr.MdHit(u, 0.9f, d, 2f, 0f, 0f, 2));
            }, this);
            mdCdD = 6f; atkCd = w + 0.3f;
            return true;
        }

        // ---------------- Rotsong Chime ----------------
        void ChimeTick(bool night)
        {
            float now = Time.time;
            // Nothing happens while silenced, dawnstruck, in a rule window or during a busy turn.
            if (now < mdSilenceUntil || elyDawnstruck || ElyRule.InWindow(this) || ElyTurn.Busy(this)) return;
            var p = Player.I;
            // By day, an alarm rings at most every 20 s when a living, non-ghost player is within
            // 10 units with an open line.
            if (!night && now >= mdAlarmAt && p && !p.dead && !p.ghost && (p.Pos - Pos).sqrMagnitude < 100f
                && Nav.LineOpen(Pos, p.Pos, navSize, false, true))
            {
                mdAlarmAt = now + 20f; mdRingUntil = now + 1f;
                if (mdRig) mdRig.ring = 1f;
                Fx.Ring(Pos, Art.Hex("fff4d6"), 10f, 24, 5f, false, 0.12f);
                Snd("chime", 0.5f, 0.08f);
                MdAlarmWake(this);
            }
            // While engaged it pulses every 6 s within 9 units (81 squared).
            if ((st == S.Chase || st == S.Windup || st == S.Recover) && now >= mdAuraAt)
            {
                mdAuraAt = now + 6f;
                if (mdRig) mdRig.ring = 0.6f;
                Fx.Ring(Pos, night ? Art.Hex("ffd27a") : Art.Hex("fff4d6"), 9f, 22, 4f, false, 0.12f);
                for (int i = 0; i < Active.Count; i++)
                {
                    var e = Active[i];
                    if (!e || e.dead || e.puppet || !e.IsMeadowKind) continue;
                    if ((e.Pos - Pos).sqrMagnitude > 81f) continue;
                    // At night the dirge reaches every meadow kind in range, this one included. By
                    // day the hymn skips this enemy and speeds the pounding in MdMortar.
                    if (night) { e.mdDirgeUntil = now + 4f; e.MeadowKit(); }
                    else if (e != this) e.mdHymnUntil = now + 4f;
                }
            }
        }

        /// <summary>
        /// Static, so the bell is passed in and checked for destruction first.
        /// </summary>
        static void MdAlarmWake(Enemy bell)
        {
            if (!bell) return;
            Vector3 home = ElyTurn.HomeOf(bell);
            for (int i = 0; i < Active.Count; i++)
            {
                var e = Active[i];
                if (!e || e.dead || e.puppet || e.illusion || e.soulMode != SoulMode.None) continue;
                // A pack counts as the bell's own when its centre is within 1 unit of the bell's
                // home.
                bool same = e.pack != null && (e.pack.center - home).sqrMagnitude < 1f;
                // Mosswards within 25 units are provoked whatever their pack.
                if (e.kind == EnemyKind.Mossward && (e.Pos - bell.Pos).sqrMagnitude < 625f) { e.MdProvoke(); continue; }
                if (!same) continue;
                if (e.st != S.Idle && e.st != S.Return) continue;
                // Only dormant Puffseeds have dormancy cleared; other kinds are aggroed as they
                // are.
                if (e.elyDormant && e.kind == EnemyKind.Puffseed) e.elyDormant = false;
                e.Aggro();
            }
        }

        void ChimeChase(Player p, Vector3 to, float dist, float dt,
                        ref Vector3 desired, ref float spdMul)
        {
            // The chosen ally scores highest on maxHp minus 5 per unit of distance, within 9
            // units. Scores must exceed 0, so maxHp 100 at 4 units scores 80.
            Enemy ward = null; float bestV = 0f;
            for (int i = 0; i < Active.Count; i++)
            {
                var e = Active[i];
                if (!e || e == this || e.dead || e.def.arch == Archetype.Support) continue;
                if ((e.Pos - Pos).sqrMagnitude > 81f) continue;
                // Idle allies count only if they are dormant.
                if (e.st == S.Idle && !e.elyDormant) continue;
                float v = e.maxHp - (e.Pos - Pos).magnitude * 5f;
                if (v <= bestV) continue;
                bestV = v; ward = e;
            }
            if (ward && !(ward.kind == EnemyKind.Mossward && ward.elyDormant))
            {
                Vector3 f_ = Flat(ward.Pos - p.Pos);
                // The cover point sits on the side of the ally away from the player, past both
                // bodies plus 1.5.
                Vector3 cover = ward.Pos + f_ * (ward.radius + radius + 1.5f);
                var hidden = cover - p.Pos; hidden.y = 0f;
                // minSq holds a distance, not a square; it is squared for the comparison below, so
                // 5.5 compares against 30.25.
                float minSq = LiveConfig.F("ely.chime.coverMin", 5.5f, 2f, 9f);
                // If cover would be nearer the player than that, it moves out along the same line
                // to exactly that distance.
                if (hidden.sqrMagnitude < minSq * minSq) cover = p.Pos + f_ * minSq;
                if (Nav.SafeOn) cover = Nav.ClampTeleport(ward.Pos, cover, navSize, false);
                var rem = cover - Pos; rem.y = 0f;
                // Within 0.6 units of cover it stops rather than jitter.
                desired = rem.sqrMagnitude > 0.36f ? rem : Vector3.zero; spdMul = 1f;
            }
            else desired = Kite(to, dist, MdNight ? 4f : 5f, MdNight ? 8f : 8.5f, dt, ref spdMul);
            if (!MdReady) return;
            bool silent = Time.time < mdSilenceUntil;
            if (!MdNight)
            {
                if (mdCdA <= 0f && dist <= 3f + p.radius && BeyondToken()) ChimeButt(p);
                return;
            }
            if (mdCdA <= 0f && dist <= 3.2f + p.radius && BeyondToken()) ChimeDrop();
            else if (!silent && mdCdB <= 0f && dist <= 9.5f && BeyondToken()) ChimeKnell(p);
        }

        void ChimeButt(Player p)
        {
            var from = Pos;
            Vector3 url = Flat(p.Pos - from);
            const float ButtLen = 3f;
            float len = ButtLen;
            // The butt length is never below 1, even when the open length is shorter.
            if (Nav.SafeOn) len = Mathf.Max(1f, Mathf.Min(len, Nav.OpenLength(from, url, len, navSize)));
            BeginAttack(url);
            float w = 0.7f * ElyRule.WindupMul(this);
            tg = Telegraph.Rect(from, url, len, 1.6f, w, MdCol, () =>
            {
                Combat.Rect(from, url, len, 1.6f, Team.Enemy, u => MdHit(u, 0.9f, url, 3f, 0f, 0f, 0));
                // The follow-up dash is half the length, capped at 1.2.
                StartCoroutine(MdDash(url, Mathf.Min(1.2f, len * 0.5f), 0.14f, 0f));
                Snd("block", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            mdCdA = 4f; atkCd = w + 0.4f;
        }

        void ChimeKnell(Player p)
        {
            var from = Pos;
            Vector3 url = Flat(p.Pos - from);
            float len = 7.5f;
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(from, url, len, NavSize.S));
            BeginAttack(url);
            float f = ElyRule.WindupMul(this);
            // Open length sets the count: 6.9 or more gives three circles, 4.4 or more gives two,
            // otherwise one.
            int n = len >= 6.9f ? 3 : len >= 4.4f ? 2 : 1;
            const float KnellFirst = 0.9f;
            const float KnellStep = 0.35f;
            for (int i = 0; i < n; i++)
            {
                // The circles sit 2.5, 5 and 7.5 along the line, and each later circle resolves
                // 0.35 s after the one before.
                var c = from + url * (2.5f * (i + 1)); c.y = 0f;
                bool last = i == n - 1;
                var tgr = Telegraph.Circle(c, 2.4f, (KnellFirst + KnellStep * i) * f, MdCol, () =>
                {
                    Fx.Ring(c, Art.Hex("b8a8d0"), 2.4f, 16, 4f, false, 0.10f);
                    Combat.Circle(c, 2.4f, Team.Enemy, u => MdHit(u, 1f, u.Pos - c, 2f, 0f, 0f, 0));
                    Snd("chime", 0.3f, 0.08f);
                    if (last) { st = S.Recover; t = 0f; }
                }, this);
                // Only the last circle is kept in tg, and only it sets Recover.
                if (last) tg = tgr;
            }
            if (mdRig) mdRig.ring = 1f;
            // atkCd matches the last windup plus 0.3 s; three circles with a multiplier of 1 give
            // 1.9 s.
            mdCdB = 6f; atkCd = (0.9f + 0.35f * (n - 1)) * f + 0.3f;
        }
    }
}
