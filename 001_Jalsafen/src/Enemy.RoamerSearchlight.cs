/*
 * Roamer and Shallows-creature behaviour for the partial Enemy class. The Roamer's searchlight
 * runs from TlSearchlight: every quarter second it refreshes darkness, the any-player count flag
 * and remote marks; ten times a second it re-casts nine wall-limited rays. TlCountLocal then
 * builds cone time on the local player until TlCount marks them, holds the count while the
 * sightline lasts and ends it through TlEndCount with a four-second lock. Its attacks (Final
 * Stroke, stab, sweep) all resolve through RmHit. The Shallows half builds per-kind definitions
 * and night overlays, keeps a packed kit key so ShKit reruns only on change, and replicates tells
 * to puppets as stance bits.
 */
using System.Collections.Generic;
using UnityEngine;
using Jalsafen;

namespace Jalsafen
{
    /// <summary>Enemy archetype: melee lunge, ranged projectile, or heavy slam. Each declares a telegraph before it strikes.</summary>
    public partial class Enemy : Unit
    {
        // ── Roamer — the night signature: the searchlight cone, Final Stroke, the staff ────────────────────

        // Friendly fire — a rectangle that burns other enemies in its path.
        void RmFriendlyRect(Vector3 o, Vector3 d, float len, float w, float mul)
        {
            // Damage is fixed once before the loop, so every enemy caught takes the same amount.
            float amt = dmg * mul * ElyRule.DamageMul(this);
            List<Enemy> lst = Active;
            // Walked backwards, and the index re-checked against Count, so the loop steps past the
            // end rather than throwing if a Damage call shrinks Active.
            for (int i = lst.Count - 1; i >= 0; i--)
            {
                if (i >= lst.Count) continue;
                Enemy e = lst[i];
                if (!e || e == this || e.dead || e.puppet || e.illusion || e.isProp || e.isBoss) continue;
                if (e.soulMode != SoulMode.None) continue;
                Vector3 to = e.Pos - o;
                float along = to.x * d.x + to.z * d.z;
                if (along < -e.radius || along > len + e.radius) continue;
                if (Mathf.Abs(to.x * d.z - to.z * d.x) > w * 0.5f + e.radius) continue;
                e.Damage(new Hit { amount = amt, source = this, dir = d, knock = 3f, element = def.element });
            }
        }

        /// <summary>Final Stroke — eleven rings stepping round the clock face from the hour after the gap; each ring's
        /// telegraph runs one step longer than the one before it.</summary>
        void GnStrokes(Player p)
        {
            Vector3 o = Pos; o.y = 0f;
            float win = ElyRule.WindupMul(this);
            float tell = 1f * win;
            float stepTell = 0.15f * win;
            // Only the gap hour g matters here. Looping i from 1 to 11 visits every other hour
            // exactly once, because (g + i) % 12 never returns to g.
            int g = GnHourGap(out _);
            BeginAttack(p ? p.Pos - Pos : transform.forward);
            // The heavy token is held for the last ring's telegraph length, since that ring fires
            // last.
            AttackTokens.TakeHeavy(this, tell + stepTell * 10f);
            if (rmRig) rmRig.strokes = true;
            for (int i = 1; i <= 11; i++)
            {
                // The gap's left edge is the walk direction; every clock hand after it, stepping clockwise.
                float a = (g + i) % 12 * RmSeen * Mathf.Deg2Rad;
                // Ring centres sit on a 7 m circle around where the Roamer stood when the attack
                // began, not where it moves later.
                Vector3 at = o + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 7f;
                bool last = i == 11;
                bool first = i == 1;
                // Telegraph length grows by stepTell per ring. With a wind-up multiplier of 1 the
                // rings fire at 1.0 s, 1.15 s, … up to 2.5 s, so the strikes run round the clock
                // in order.
                var tg = Telegraph.Circle(at, 2f, tell + stepTell * (i - 1), RmCol, () =>
                {
                    Fx.Glow(at + Vector3.up * 0.4f, Art.Hex("ff9a34"), 4, 1.2f, 0.8f, 0.07f, 0.5f);
                    Combat.Circle(at, 2f, Team.Enemy, u =>
                    {
                        RmHit(u, 1.0f, u.Pos - at, 3f);
                    });
                    if (first || last) Snd("chime", 0.25f, 0.08f);
                    // Only the last ring ends the attack and puts the Roamer into recovery.
                    // Earlier rings leave the state alone.
                    if (last) { st = S.Recover; t = 0; }
                }, this);
                // Only the last ring's telegraph is stored in tg; the earlier ten are not kept in
                // any field.
                if (last) this.tg = tg;
            }
            Snd("boom", 0.25f, 0.08f);
            rmCdC = 14f;
            // The attack cooldown covers the whole sequence plus 0.6 s, so no other attack starts
            // while rings are still pending.
            atkCd = tell + stepTell * 10f + 0.6f;
        }

        /// <summary>Staff stab — a straight line out to the first wall, up to ten metres.</summary>
        void GnStab(Player p)
        {
            Vector3 o = Pos; o.y = 0f;
            Vector3 d = Flat(p.Pos - o);
            float len = 10f;
            // Shorten the line where the way is blocked.
            if (Nav.SafeOn) len = Mathf.Max(1f, Nav.OpenLength(o, d, 10f, NavSize.S));
            BeginAttack(d);
            float tell = 1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, tell);
            if (rmRig) rmRig.stab = true;
            tg = Telegraph.Rect(o, d, len, 1.2f, tell, RmCol, () =>
            {
                // The flash sits at most 6 m out, and the dust at 60% of the line, so both stay
                // within a shortened line.
                ImpactFlash.Spawn(o + d * Mathf.Min(len, 6f) + Vector3.up * 0.4f, Art.Hex("ffb04a"), 1.1f, 0.1f);
                Fx.Dust(o + d * (len * 0.6f), 8, 2.6f, Game.CurrentMapDust);
                Combat.Rect(o, d, len, 1.2f, Team.Enemy, u =>
                {
                    RmHit(u, 1.5f, d, 6f);
                });
                Snd("heavy", 0.45f, 0.08f);
                st = S.Recover; t = 0;
            }, this);
            rmCdD = 5f; atkCd = tell + 0.6f;
            RmLog("stab");
        }

        bool RmHit(Unit u, float mul, Vector3 dir, float knock)
        {
            if (!u) return false;
            // dir is written back after the hit is built, so the knock direction is always the
            // caller's, whatever BuildDealDamageHit sets.
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            // Returns Damage's own result; no caller in this partial uses it.
            return u.Damage(h);
        }

        // ── Chase: hurt at night it stands and swings the staff, otherwise it walks its route ──
        void TlChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            rushT = 0f;
            bool night = RmNight;
            float now = Time.time;
            // Being hurt within the last 6 s, together with night and closeness, makes the Roamer
            // stand its ground instead of walking its route.
            bool beaten = now - lastHurtTime < 6f;
            if (night && beaten && dist <= 5.5f + p.radius)
            {
                desired = Vector3.zero; spdMul = 0f;
                // It turns toward the player at up to 220° per second while standing still.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(Flat(to)), 220f * dt);
                // The sweep needs a tighter 4 m (plus player radius) than the 5.5 m hold-ground
                // range, as well as its own cooldown rmCdA and BeyondToken.
                if (RmReady && rmCdA <= 0f && dist <= 4f + p.radius && BeyondToken()) TlStaffSweep(p);
                return;
            }
            // Walk toward the route's current goal.
            Vector3 gl = rmGoal - Pos; gl.y = 0f;
            // The 0.0025 threshold is 0.05 m squared, so it stops within 5 cm of the goal. Speed
            // is capped through rmCap: rmCap 3 against speed 6 gives 0.5, always clamped to 0.2–1.
            if (rmRoute != null && gl.sqrMagnitude > 0.0025f) { desired = gl; spdMul = Mathf.Clamp(rmCap / Mathf.Max(0.5f, speed), 0.2f, 1f); }
            else              { desired = Vector3.zero;      spdMul = 0f; }
            // Chase gives up after 6 s unhurt at night, 4 s by day. The walk above still applies
            // on the frame it drops to Idle.
            if (now - lastHurtTime > (night ? 6f : 4f)) st = S.Idle;
        }

        /// <summary>Staff sweep — a wide 140° cone, four metres deep.</summary>
        void TlStaffSweep(Player p)
        {
            Vector3 o = Pos; o.y = 0f;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float tell = 1f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(o, d, 4f, 140f, tell, RmCol, () =>
            {
                Fx.Dust(o + d * 2f, 8, 2.4f, Game.CurrentMapDust);
                Combat.Cone(o, d, 4f, 140f, Team.Enemy, u =>
                {
                    // Damage scales by TallyWalk, and knockback points straight out from the
                    // Roamer to each unit.
                    RmHit(u, TallyWalk, u.Pos - o, 4f);
                });
                Snd("hit", 0.4f, 0.08f);
                st = S.Recover; t = 0;
            }, this);
            // rmCdA is the cooldown TlChase checks before calling this sweep again.
            rmCdA = 4f; atkCd = tell + 0.8f;
            RmLog("staff");
        }

        // ── the cone ──────────────────────────────────────────────────────────────────────────────────────
        /// <summary>The searchlight — at night, unless darkened, a sweeping cone while the local player is near;
        /// its rays are re-cast ten times a second, then the local count runs.</summary>
        void TlSearchlight(float dt, bool night)
        {
            Player p = Player.I;
            float now = Time.time;
            // Compared squared, so near means within 50 m on the ground plane.
            bool near = p && RmFlat2(p.Pos, Pos) < 50f * 50f;

            rmLookT -= dt;
            if (rmLookT <= 0f)
            {
                // Everything in this block runs four times a second rather than every frame.
                rmLookT = 0.25f;
                bool lantern = night && ElyLight.InPlacedLight(Pos);
                // A placed light around the Roamer darkens it. A puppet takes its darkness from
                // rmDarkIn, while the host works it out through ElyRule.Hushed.
                rmDark = !night || lantern || (puppet ? rmDarkIn : ElyRule.Hushed(this));
                // Only the host refreshes rmCountAny.
                if (!puppet) RmCountAnyUpdate();
                TlRemoteMarks();
            }

            // The cone needs night, life, no dawnstrike, no darkness, ElyTurn.ShowU below zero and
            // the local player within 50 m. Losing any one turns it off this frame.
            bool coneOn = night && !dead && !elyDawnstruck && !rmDark && ElyTurn.ShowU(this) < 0f && near;

            if (coneOn)
            {
                // Advance every frame — an enemy never on camera still turned. Ray tests fire ten times a second.
                bool first = !rmRig.coneOn;
                // The yaw is the body's facing plus the sweep offset for the shared ElyClock time,
                // so every Roamer sweeps in step.
                rmConeYaw = transform.eulerAngles.y + TlSweep(ElyClock.Now());
                rmRayT -= dt;
                if (rmRayT <= 0f || first)
                {
                    rmRayT = 0.1f;
                    TlRays();
                }
            }
            // The rig is written every frame, lit or not. coneFlash stays true for the 0.35 s
            // TlCount sets in rmFlashUntil.
            rmRig.coneOn = coneOn;
            rmRig.coneYaw = rmConeYaw;
            rmRig.coneFlash = now < rmFlashUntil;

            // The local count runs whether or not the cone is lit, so it can clear rmConeIn or
            // keep an existing count alive.
            TlCountLocal(dt, coneOn);
        }

        /// <summary>A linear back-and-forth sweep: from -30° to +30° and back again over six seconds.</summary>
        static float TlSweep(double now)
        {
            // Time × 20 folded into 0–120 gives a 6 s triangle wave. For now = 1.5, u = 30 and the
            // result is -RmSeen + 30; for now = 4.5, u = 90 and the result is RmSeen - 30.
            float u = (float)(now * 20.0 % 120.0);
            // C# % keeps the sign of a negative time, so this lifts it back into range.
            if (u < 0f) u += 120f;
            if (u < 60f) return -RmSeen + u;
            return RmSeen - (u - 60f);
        }

        Vector3 TlConeOrigin
        {
            get
            {
                // The cone's apex is 0.8 m ahead of the body along the current cone yaw, flattened
                // to the ground.
                float a = rmConeYaw * Mathf.Deg2Rad;
                Vector3 o = Pos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 0.8f;
                o.y = 0f;
                return o;
            }
        }
        /// <summary>
        /// Nine rays, 3.75° apart, span the 30° cone from yaw -15° to +15°. Each stores how far it
        /// reaches in rmRays[0..8].
        /// </summary>
        void TlRays()
        {
            if (rmRays == null) return;
            Vector3 o = TlConeOrigin;
            for (int i = 0; i < 9; i++)
            {
                // Ray i points at yaw - 15 + 3.75·i, so i = 0 is the left edge, i = 4 the centre
                // and i = 8 the right edge.
                float a = (rmConeYaw - 15f + 3.75f * i) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float cap = RmWideAfter;
                // The ray is probed every 0.75 m out to 12 m. The first blocked probe pulls the
                // reach 0.4 m back, but never under 0.3 m; a hit at 3 m gives 2.6 m. With no hit
                // the ray keeps the full RmWideAfter.
                for (float d = 0.75f; d <= 12.01f; d += 0.75f)
                    if (World.Blocked(o + dir * d, 0.15f)) { cap = Mathf.Max(0.3f, d - 0.4f); break; }
                rmRays[i] = cap;
            }
        }

        /// <summary>Is <paramref name="q"/> inside the cone, short of the walls its rays found?</summary>
        bool TlInCone(Vector3 q)
        {
            if (rmRays == null) return false;
            Vector3 o = TlConeOrigin;
            float dx = q.x - o.x, dz = q.z - o.z;
            float r = Mathf.Sqrt(dx * dx + dz * dz);
            // Points past RmWideAfter, or almost on the apex, are outside.
            if (r > RmWideAfter || r < 0.05f) return false;
            // DeltaAngle gives the signed offset from the cone's centre line in -180..180, with
            // Atan2(dx, dz) matching the Sin/Cos yaw convention used for the rays.
            float off = Mathf.DeltaAngle(rmConeYaw, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg);
            if (off < -15f || off > 15f) return false;
            // The offset maps onto ray slots and the wall reach is interpolated between the two
            // nearest rays. For off = 5°, f = 5.33, so it blends rays 5 and 6 at one third. At
            // +15°, f = 8, i0 clamps to 7 and the blend of 1 reads ray 8 alone.
            float f = (off + 15f) / 3.75f;
            int i0 = Mathf.Clamp((int)f, 0, 7);
            return r <= Mathf.Lerp(rmRays[i0], rmRays[i0 + 1], Mathf.Clamp01(f - i0));
        }

        /// <summary>Clear sightline? Stepped along the ground, stopping short of q so its own footing doesn't block.</summary>
        bool TlLine(Vector3 q)
        {
            Vector3 o = Pos; o.y = 0f;
            Vector3 lead = q - o; lead.y = 0f;
            float total = lead.magnitude;
            // Anything closer than 0.8 m counts as seen with no test.
            if (total < 0.8f) return true;
            lead /= total;
            // The walk stops 0.4 m short of q and never probes beyond RmSeen metres.
            float tot = Mathf.Min(total - 0.4f, RmSeen);
            // Probes start outside the Roamer's own radius (at least 0.75 m) so its own body cell
            // is not tested.
            for (float d = Mathf.Max(radius, 0.75f); d <= tot; d += 0.75f)
                if (World.Blocked(o + lead * d, 0.1f)) return false;
            return true;
        }

        /// <summary>The local count: while this Roamer counts the local player it keeps the sightline and pulls nearby
        /// creatures in; otherwise time spent in the cone builds up until the player is counted.</summary>
        void TlCountLocal(float dt, bool coneOn)
        {
            Player p = Player.I;
            // Without a live local player, or before this Roamer has a network id, nothing is
            // counted and built-up cone time is dropped.
            if (!p || p.ghost || netId == 0) { rmConeIn = 0f; return; }
            float now = Time.time;
            // The player counts as held by this Roamer only while hero state 3 names this netId
            // and has not run out.
            if (p.elyHeroState == 3 && p.elyHeroBy == netId && now < p.elyHeroUntil)
            {
                rmCountingLocal = true;
                ElyRoamerFx.Mark(p.transform);
                rmLosT -= dt;
                if (rmLosT <= 0f)
                {
                    rmLosT = 0.1f;
                    // The sightline and placed-light checks run every 0.1 s. Losing either ends
                    // the count at once.
                    if (!TlLine(p.Pos) || ElyLight.InPlacedLight(p.Pos)) { TlEndCount(p); return; }
                }
                rmPullT -= dt;
                // Nearby creatures are pulled every 0.25 s for as long as the count holds.
                if (rmPullT <= 0f) { rmPullT = 0.25f; RmCountPull(p); }
                return;
            }
            // Count ended — hold a four-second lock before counting again.
            if (rmCountingLocal)
            {
                rmCountingLocal = false;
                // Max keeps a longer lock already set by TlEndCount. When the count simply
                // expires, this sets the four-second lock instead.
                rmCountLock = Mathf.Max(rmCountLock, now + 4f);
            }
            // Any blocker resets cone time to zero rather than letting it decay, so the required
            // time must be spent in one unbroken stretch.
            if (!coneOn || p.dead || RmHeld || !ElyRule.SignatureAllowed(this) || ElyTurn.GraceLeft(this) > 0f) { rmConeIn = 0f; return; }
            // No new count starts during the lock, or while the player holds any other unexpired
            // hero state.
            if (now < rmCountLock || (p.elyHeroState != 0 && now < p.elyHeroUntil)) { rmConeIn = 0f; return; }
            if (!TlInCone(p.Pos) || ElyLight.InPlacedLight(p.Pos)) { rmConeIn = 0f; return; }
            rmConeIn += dt;
            // Players with a halo radius of 3 or more are counted faster, 0.6 s against 1 s at the
            // values given here. Both are live-tunable within the bounds passed.
            float need = p.HaloRadius >= 3f
                ? LiveConfig.F("ely.count.tBig", 0.6f, 0.3f, 1f)
                : LiveConfig.F("ely.count.t",    1f,   0.5f, 2f);
            if (rmConeIn < need) return;
            rmConeIn = 0f;
            TlCount(p);
        }

        /// <summary>
        /// Puts the local player into hero state 3, owned by this netId, for the live-tunable count
        /// length (8 s as given here).
        /// </summary>
        void TlCount(Player p)
        {
            if (!p || netId == 0) return;
            p.ElySetHeroState(3, netId, LiveConfig.F("ely.count.secs", 8f, 4f, 12f));
            rmCountingLocal = true;
            // The first sightline check waits 0.1 s. The pull timer starts at zero so the first
            // pull comes on the next frame.
            rmLosT = 0.1f;
            rmPullT = 0f;
            // TlSearchlight reads rmFlashUntil to flash the cone for 0.35 s.
            rmFlashUntil = Time.time + 0.35f;
            if (!ElyRule.Quiet) Hud.Float(p.Pos + Vector3.up * 2.6f, "COUNTED", Art.Hex("ffd27a"), 1f);
            Sfx.PlayAt("chime", Pos, 0.3f, 0.08f);
            RmLog("sig Count");
        }

        void TlEndCount(Player p)
        {
            // The hero state is cleared only if it is still this Roamer's count, so one Roamer
            // never ends another's.
            if (p && p.elyHeroState == 3 && p.elyHeroBy == netId) p.ElySetHeroState(0, 0, 0f);
            rmCountingLocal = false;
            // The lock is set outright here. Because rmCountingLocal is already false,
            // TlCountLocal's own lock branch does not run again for this count.
            rmCountLock = Time.time + 4f;
        }

        /// <summary>Hurries the night creatures near the counted player and wakes the idle ones.</summary>
        void RmCountPull(Player p)
        {
            Vector3 at = p.Pos;
            // The move buff strength is live-tunable within 0–0.2.
            float mul = LiveConfig.F("ely.count.speed", 0.15f, 0f, 0.2f);
            const float r2 = 20f * 20f;
            List<Enemy> lst = Active;
            for (int i = 0; i < lst.Count; i++)
            {
                Enemy e = lst[i];
                // Props, bosses, illusions, puppets, the dead and this Roamer itself are never
                // pulled.
                if (!e || e == this || e.dead || e.puppet || e.illusion || e.isProp || e.isBoss) continue;
                // Only awake, turned Ely night creatures qualify, and Longwalkers are left out.
                if (!e.IsEly || e.kind == EnemyKind.Longwalker || !e.elyNight || e.elyUnturned || e.elyDormant) continue;
                if (e.soulMode != SoulMode.None) continue;
                if (RmFlat2(e.Pos, at) > r2) continue;
                // The fixed RmCountBuffKey lets repeated pulls every 0.25 s refresh one buff
                // instead of stacking new ones.
                e.ElyEcoBuff(ElyEcoStat.Move, RmCountBuffKey, mul, 0.6f);
                // Idle or returning creatures are also aggroed, but only if CanJoinFight agrees.
                if (e.st == S.Idle || e.st == S.Return)
                    if (e.CanJoinFight()) e.Aggro();
            }
        }

        // ── whether any player, local or remote, is counted by this Roamer ──
        void RmCountAnyUpdate()
        {
            bool c = false;
            Player p = Player.I;
            // The local check compares an absolute end time, while a remote's last value only has
            // to be positive.
            if (p && netId != 0 && p.elyHeroState == 3 && p.elyHeroBy == netId && Time.time < p.elyHeroUntil) c = true;
            // Remotes are searched only when the local player is not already counted, and the
            // search stops at the first match.
            if (!c && netId != 0)
                foreach (var kv in Net.Remotes)
                {
                    if (ElyLight.RemoteState(kv.Key, out _, out var hs, out var hb, out var hr)
                        && hs == 3 && hb == netId && hr > 0f) { c = true; break; }
                }
            rmCountAny = c;
        }

        void TlRemoteMarks()
        {
            // Remote players are marked only when this Roamer is their counter. TlSearchlight
            // calls this four times a second.
            if (netId == 0 || Net.Remotes.Count == 0) return;
            foreach (var kv in Net.Remotes)
            {
                RemotePlayer r = kv.Value;
                if (!r || r.dead) continue;
                if (!ElyLight.RemoteState(kv.Key, out _, out int hs, out int hb, out float hu)) continue;
                if (hs != 3 || hb != netId || hu <= 0f) continue;
                ElyRoamerFx.Mark(r.transform);
            }
        }

        /// <summary>Finds a counted player, local or remote, within <paramref name="r"/> of <paramref name="near"/>.</summary>
        public static bool ElyCountedHero(Vector3 near, float r, out Vector3 at)
        {
            // Distances are compared squared on the ground plane.
            float r2 = r * r;
            Player p = Player.I;
            // Unlike the per-Roamer checks, this accepts a count from any Roamer, since hero state
            // 3 is tested without an owner.
            if (p && !p.dead && !p.ghost && p.elyHeroState == 3 && Time.time < p.elyHeroUntil && RmFlat2(p.Pos, near) <= r2)
            {
                at = p.Pos;
                return true;
            }
            // The local player wins if both qualify. Among remotes, the first match in
            // Net.Remotes' enumeration order is returned.
            foreach (var kv in Net.Remotes)
            {
                RemotePlayer r2p = kv.Value;
                if (!r2p || r2p.dead) continue;
                if (!ElyLight.RemoteState(kv.Key, out _, out int hs, out int hb, out float hu)) continue;
                if (hs != 3 || hu <= 0f || RmFlat2(r2p.Pos, near) > r2) continue;
                at = r2p.Pos;
                return true;
            }
            // On a miss, at is left at zero and must not be used.
            at = Vector3.zero;
            return false;
        }

        /// <summary>Wayfarer's grace — by day, a player who stays within reach for eight seconds is given
        /// <see cref="ElyWayfarer.Give"/>; stepping away drains it twice as fast.</summary>
        void TlGrace(float dt, bool night)
        {
            Player p = Player.I;
            // Grace only builds by day on the Elysium map while ElyWayfarer is available. Any
            // other case wipes progress.
            if (!p || p.ghost || p.dead || dead || night || World.Map != MapId.Elysium || !ElyWayfarer.Available)
            {
                rmGraceT = 0f;
                return;
            }
            // The reach is live-tunable within 2–6 m (4 m as given) and adds the Roamer's own
            // radius.
            float reach = LiveConfig.F("ely.wayfarer.reach", 4f, 2f, 6f) + radius;
            bool near = RmFlat2(p.Pos, Pos) <= reach * reach;
            // Away time drains at twice the rate: 5 s near then 1 s away leaves 3 s, so 5 more
            // seconds near are still needed.
            rmGraceT = near ? rmGraceT + dt : Mathf.Max(0f, rmGraceT - dt * 2f);
            // The effect is shown with progress as a 0–1 fraction of the eight seconds.
            if (rmGraceT > 0f) ElyRoamerFx.Grace(p.Pos, Mathf.Clamp01(rmGraceT / 8f));
            // Progress resets to zero after giving, so the gift repeats only after another eight
            // seconds near.
            if (rmGraceT >= 8f)
            {
                rmGraceT = 0f;
                ElyWayfarer.Give(p);
                RmLog("grace");
            }
        }

        void RmLog(string what)
        {
        }

        bool RoamersQaFire(string attack)
        {
            return false;
        }

        // ── The Shallows family ────────────────────────────────────────────────────────────────────────────

        bool IsShallowsKind => kind >= EnemyKind.Skimstrider && kind <= EnemyKind.Lilyhippo;

        /// <summary>
        /// Rare creatures use the rare telegraph colour.
        /// </summary>
        Color ShCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;

        /// <summary>Night for a Shallows creature: the world's night, unless it stays unturned.</summary>
        bool ShNight => elyNight && !elyUnturned;

        bool ShHeld => false;

        /// <summary>
        /// Starting an attack needs the shared cooldown done and the creature free, not dawnstruck
        /// or stunned, and allowed by both ElyRule and ElyTurn.
        /// </summary>
        bool ShReady => !ShHeld && atkCd <= 0f && !busy && !elyDawnstruck && !Stunned && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this);

        /// <summary>
        /// Day stats for each Shallows kind. Any other kind returns false with a default def.
        /// </summary>
        static bool ShallowsDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Skimstrider:
                    d = new EnemyDef
                    {
                        name = "Skimstrider", arch = Archetype.Lunge,
                        hp = 1100f, dmg = 92f, speed = 7.0f, range = 9f,
                        xp = 300f, radius = 0.7f, height = 2.4f, aggro = 15f,
                        element = Element.Water,
                    };
                    // Returns true only for the four kinds listed in the switch.
                    return true;
                case EnemyKind.Gatekoi:
                    d = new EnemyDef
                    {
                        name = "Gatekoi", arch = Archetype.Ranged,
                        hp = 1700f, dmg = 120f, speed = 6f, range = 10f,
                        xp = 360f, radius = 0.9f, height = 1.6f, aggro = 15f,
                        element = Element.Water,
                    };
                    return true;
                case EnemyKind.FerryWarden:
                    d = new EnemyDef
                    {
                        name = "Ferry Warden", arch = Archetype.Ranged,
                        hp = 2000f, dmg = 100f, speed = 4f, range = 11f,
                        xp = 380f, radius = 0.95f, height = 2.6f, aggro = 14f,
                        element = Element.Water,
                    };
                    return true;
                case EnemyKind.Lilyhippo:
                    d = new EnemyDef
                    {
                        name = "Lilyhippo", arch = Archetype.Slam,
                        hp = 4200f, dmg = 160f, speed = 3f, range = 3.6f,
                        xp = 600f, radius = 1.5f, height = 2.6f,
                        aggro = RmWideAfter, element = Element.Water,
                    };
                    return true;
            }
            d = default;
            return false;
        }

        /// <summary>The night overlay each Shallows creature wears: name, overlay, pace, window, role and a fire element.</summary>
        static bool ShallowsNight(EnemyKind k, out ElyNightDef n)
        {
            switch (k)
            {
                case EnemyKind.Skimstrider:
                    // The night speeds are written as ratios to the day speeds, 8/7 against the
                    // Skimstrider's 7 and 5/6 against the Gatekoi's 6. Every overlay switches the
                    // element to Fire.
                    n = new ElyNightDef { name = "Ashskater", overlay = "ely_skimstrider", speed = 8f / 7f, window = 1.0f, role = ElyRole.Standard, element = Element.Fire };
                    return true;
                case EnemyKind.Gatekoi:
                    n = new ElyNightDef { name = "Gate Dragon", overlay = "ely_gatekoi", speed = 5f / 6f, window = 1.4f, role = ElyRole.Standard, element = Element.Fire };
                    return true;
                case EnemyKind.FerryWarden:
                    n = new ElyNightDef { name = "Ferry Warden, burnt", overlay = "ely_ferrywarden", speed = 1.0f, window = 1.2f, role = ElyRole.Standard, element = Element.Fire };
                    return true;
                case EnemyKind.Lilyhippo:
                    // The Lilyhippo is the one Shallows kind given the Heavy role at night.
                    n = new ElyNightDef { name = "Furnace Hippo", overlay = "ely_lilyhippo", speed = 1.1999999f, window = 1.4f, role = ElyRole.Heavy, element = Element.Fire };
                    return true;
            }
            n = default;
            return false;
        }

        /// <summary>Per-kind night pace share, tunable live: below 1 it scales the attack phase, above 1 the rest.</summary>
        static float ShallowsNightTake(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.Skimstrider:
                    // Each kind has its own live key, bounded 0.8–1.2. Kinds outside the switch
                    // get a neutral 1.
                    return LiveConfig.F("ely.skim.nightTake", 1f, 0.8f, 1.2f);
                case EnemyKind.Gatekoi:
                    return LiveConfig.F("ely.koi.nightTake", 1f, 0.8f, 1.2f);
                case EnemyKind.FerryWarden:
                    return LiveConfig.F("ely.ferry.nightTake", 1f, 0.8f, 1.2f);
                case EnemyKind.Lilyhippo:
                    return LiveConfig.F("ely.hippo.nightTake", 1f, 0.8f, 1.2f);
            }
            return 1f;
        }

        bool ShallowsVisual(float scale)
        {
            // Returns false when no Shallows rig can be built, leaving crig untouched.
            shRig = ElyRigs.BuildShallows(visual, this, kind, scale, corrupted);
            if (!shRig) return false;
            crig = shRig;
            var stem = ElySpec.KindStem(kind);
            ElyKit.PrebuildOverlays(this, stem);
            // The Gatekoi's leash starts at RmWideAfter. ShallowsOnFace narrows it to 18 at night.
            if (kind == EnemyKind.Gatekoi) leashR = RmWideAfter;
            return true;
        }

        void ShallowsOnFace(bool night)
        {
            // Every animated tell on the rig is zeroed and every tell timer cleared, so nothing
            // from the last phase carries over.
            if (shRig) { shRig.trip = 0f; shRig.surface = 0f; shRig.gag = 0f; shRig.glint = 0f; shRig.dive = 0f; shRig.sink = 0f; shRig.air = 0f; shRig.jawOpen = 0f; shRig.rear = 0f; }
            shTripUntil = shSurfaceUntil = shGagUntil = shFerryUntil = shBreathUntil = shDiveUntil = 0f;
            shDive = 0;
            if (kind == EnemyKind.Gatekoi) leashR = night ? 18f : RmWideAfter;
            // Puppets stop here, as the changes below are the host's own state.
            if (puppet) return;
            switch (kind)
            {
                case EnemyKind.Gatekoi:
                    if (!night) shKoiHome = true;   // dawn: she walks home to her river
                    break;
                case EnemyKind.Lilyhippo:
                    // At dawn the Lilyhippo loses all its scutes.
                    if (!night) shScutes = 0;
                    break;
            }
            // Called last so the kit picks up the cleared timers and scutes.
            ShKit();
        }

        /// <summary>Recomputes the attack-phase and recovery pace from night, scutes, trip, surfacing and gag.</summary>
        void ShKit()
        {
            // Puppets keep the kit they are given. ShKit does nothing for them or for non-Shallows
            // kinds.
            if (puppet || !IsShallowsKind) return;
            float now = Time.time;
            float ptA = 1f;
            float ptB = 1f;
            bool na = ShNight;
            if (na)
            {
                float nt = ShallowsNightTake(kind);
                // A night take below 1 slows the attack phase (ptA). At or above 1 it scales the
                // rest (ptB), so a take of exactly 1 changes nothing.
                if (nt < 1f) ptA *= nt; else ptB *= nt;
            }
            // Each scute multiplies the attack phase by 0.94, so three give about 0.83.
            if (shScutes > 0) ptA *= Mathf.Pow(0.94f, shScutes);
            // Trip, surfacing and gag each multiply ptB by 1.3 and stack; all three give about
            // 2.2. Trip only counts at night.
            if (na && shTripNight && now < shTripUntil) ptB *= 1.3f;
            if (now < shSurfaceUntil) ptB *= 1.3f;
            if (now < shGagUntil) ptB *= 1.3f;
            // The key is stored with the kit so ShallowsFlair can skip ShKit until an input
            // changes.
            shKitKey = ShKitKeyNow;
            ElyRule.SetKit(this, ptA, ptB);
        }

        /// <summary>The inputs of <see cref="ShKit"/> packed into one key, so the kit is only recomputed when they change.</summary>
        int ShKitKeyNow
        {
            get
            {
                float now = Time.time;
                // Bit 1 is night, 2 a night trip, 4 surfacing and 8 gag, with the scute count from
                // bit 16 upward. This matches the conditions ShKit uses.
                int k = ShNight ? 1 : 0;
                if (ShNight && shTripNight && now < shTripUntil) k |= 2;
                if (now < shSurfaceUntil) k |= 4;
                if (now < shGagUntil) k |= 8;
                k |= shScutes << 4;
                return k;
            }
        }

        /// <summary>Packs the Shallows tells into stance bits for a puppet's replicated image.</summary>
        int ShallowsStance()
        {
            int b = 0;
            float now = Time.time;
            switch (kind)
            {
                case EnemyKind.Skimstrider:
                    // The same bit 1 means something different for each kind, so
                    // ShallowsApplyStance decodes it by kind.
                    if (now < shTripUntil) b |= 1;
                    break;
                case EnemyKind.Gatekoi:
                    if (now < shSurfaceUntil) b |= 1;
                    if (shLonely) b |= 2;
                    if (shDive != 0 || now < shDiveUntil) b |= 4;
                    break;
                case EnemyKind.FerryWarden:
                    if (now < shFerryUntil) b |= 1;
                    if (now < shFailUntil) b |= 2;
                    break;
                case EnemyKind.Lilyhippo:
                    if (now < shGagUntil) b |= 1;
                    // Bit 8 flags that any scutes exist. Bits 16 and 32 carry the count, capped at
                    // 3.
                    if (shScutes > 0) b |= 8;
                    // Bits 4-5: the scute count 0-3.
                    b |= (Mathf.Min(3, shScutes) & 3) << 4;
                    break;
            }
            return b;
        }

        /// <summary>Applies the pushed stance: each set bit holds its tell for half a second, and a rise of the
        /// ferry's second bit plays the parry.</summary>
        void ShallowsApplyStance(int bits)
        {
            // The previous bits are kept to spot the ferry's parry bit rising.
            int old = shStanceIn;
            shStanceIn = bits;
            float now = Time.time;

            switch (kind)
            {
                case EnemyKind.Skimstrider:
                    // Each set bit holds its tell for 0.5 s, so a tell lapses on the puppet unless
                    // the bits keep arriving.
                    shTripUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    break;
                case EnemyKind.Gatekoi:
                    shSurfaceUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    shLonely = (bits & 2) != 0;
                    shDiveUntil = (bits & 4) != 0 ? now + 0.5f : 0f;
                    break;
                case EnemyKind.FerryWarden:
                    shFerryUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    // The parry plays only on the push where bit 2 first turns on. Repeated pushes
                    // with it set stay silent.
                    if ((bits & 2) != 0 && (old & 2) == 0)
                    {   // the parry fired
                        Snd("block", 0.35f, 0.08f);
                        Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("ffd88a"), 4, 1.6f, 0.07f, 0.4f, 0.4f);
                    }
                    shFailUntil = (bits & 2) != 0 ? now + 0.5f : 0f;
                    break;
                case EnemyKind.Lilyhippo:
                    shGagUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    // The scute count comes straight from bits 16–32, 0 to 3.
                    shScutes = (bits >> 4) & 3;
                    break;
            }
        }

        /// <summary>The shared tells, host and puppet both, then the host's own Shallows ticking.</summary>
        void ShallowsFlair(float dt)
        {
            if (!IsShallowsKind) return;
            float now = Time.time;
            bool na = ShNight;

            // This runs once per enemy. Non-rare elites and corrupted creatures lose their glow.
            if (!shWashCleared)
            {
                shWashCleared = true;
                if (!rare)
                {
                    if (elite || corrupted) { if (glowColor != Color.black) SetGlow(Color.black); }
                }
            }
            if (shRig)
            {
                // Each rig tell eases toward on or off at its own rate; trip at 7 per second goes
                // fully on in about 0.14 s.
                shRig.trip = Mathf.MoveTowards(shRig.trip, now < shTripUntil ? 1f : 0f, dt * 7f);
                shRig.surface = Mathf.MoveTowards(shRig.surface, now < shSurfaceUntil ? 1f : 0f, dt * 4f);
                shRig.gag = Mathf.MoveTowards(shRig.gag, now < shGagUntil ? 1f : 0f, dt * 5f);
                shRig.glint = Mathf.MoveTowards(shRig.glint, now < shFerryUntil ? 1f : 0f, dt * 5f);
                shRig.dive = Mathf.MoveTowards(shRig.dive, shDive != 0 || now < shDiveUntil ? 1f : 0f, dt * 4f);
                // Scutes show only at night.
                shRig.SetScutes(na ? shScutes : 0);
            }

            if (puppet) return;          // everything below is host AI
            if (ShHeld) { wanderTarget = Pos; wanderT = Mathf.Max(wanderT, 0.5f); }

            // Outside a wind-up or busy action, jaw, rear and sink always fall back to rest.
            if (shRig && !busy && st != S.Windup) { shRig.jawOpen = 0f; shRig.rear = 0f; shRig.sink = 0f; }

            shCdA -= dt; shCdB -= dt; shCdC -= dt; shCdD -= dt; shCdE -= dt;

            // A hippo that eats a skimstrider at night grows a scute, up to three.
            if (kind == EnemyKind.Lilyhippo)
            {
                // A scute is gained only for a Skimstrider meal eaten at night, and only up to
                // three. ShKit is rerun at once for the new count.
                if (ElyEcoMealDone(out EnemyKind meal) && meal == EnemyKind.Skimstrider && na && shScutes < 3)
                {
                    shScutes++;
                    ShKit();
                    Fx.Glow(Pos + Vector3.up * 2.4f, Art.Hex("ff8a2a"), 6, 0.6f, 0.8f, 0.08f, 0.6f);
                    Snd("thud", 0.3f, 0.08f);
                }
            }

            shTickT -= dt;
            if (shTickT > 0f) return;
            // The slow tick runs about every quarter second, skewed by netId so enemies don't all
            // tick together. netId 6 gives 6 & 3 = 2, so 0.27 s.
            shTickT = 0.25f + (netId & 3) * 0.01f;        // ~4Hz + per-enemy skew

            ShTerrain();

            // The kit is recomputed only when its packed inputs differ from the stored key.
            if (ShKitKeyNow != shKitKey) ShKit();

            switch (kind)
            {
                case EnemyKind.Gatekoi:
                    KoiTick(na);
                    break;
                case EnemyKind.FerryWarden:
                    FerryTick(na);
                    break;
            }
        }

        void ShTerrain()
        {
            // Off Elysium the terrain reads as 0, so none of the flags below are set.
            byte terrain = World.Map == MapId.Elysium ? ElyWorldState.Terrain(Pos) : (byte)0;
            // Any of the four low bits means wet. Bit 4 is a ford and bit 8 the shallows.
            shWet = (terrain & (1 | 2 | 4 | 8)) != 0;
            shOnFord = (terrain & 4) != 0;
            shOnShallows = (terrain & 8) != 0;
        }

        /// <summary>Is <paramref name="p"/> in water? Off the Elysium map everywhere counts as water.</summary>
        static bool ShWater(Vector3 p)
        {
            // This is the opposite of ShTerrain, which counts nothing as wet off Elysium.
            if (World.Map != MapId.Elysium)
                return true;
            return (ElyWorldState.Terrain(p) & (1 | 2 | 4 | 8)) != 0;
        }

        void ShallowsChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // While held, no movement is asked for.
            if (ShHeld) { desired = Vector3.zero; spdMul = 0f; return; }
            switch (kind)
            {
                case EnemyKind.Skimstrider:
                    SkimChase(p, to, dist, dt, ref desired, ref spdMul);
                    break;
                case EnemyKind.Gatekoi:
                    KoiChase(p, to, dist, dt, ref desired, ref spdMul);
                    break;
                case EnemyKind.FerryWarden:
                    FerryChase(p, to, dist, dt, ref desired, ref spdMul);
                    break;
                case EnemyKind.Lilyhippo:
                    HippoChase(p, to, dist, dt, ref desired, ref spdMul);
                    break;
                // Non-Shallows kinds fall through to the placeholder chase.
                default:
                    ElyPlaceholderChase(p, to, dist, dt, ref desired, ref spdMul);
                    break;
            }
        }
    }
}
