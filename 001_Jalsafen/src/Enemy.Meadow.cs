/*
 * Combat behaviour for the stag and other lotus-style moves, plus shared wiring for the four
 * meadow kinds. Each attack captures its origin and direction, then creates a telegraph whose
 * callback applies area damage through LtHit and puts the unit into Recover. Multi-frame moves run
 * as coroutines that hold busy, and LtEnd clears busy and every rig pose channel. For meadow
 * kinds, MeadowKit turns night, plates, dirge and crouch into two multipliers and caches a bit
 * key, so MeadowFlair reapplies them only when MdKitKeyNow differs. MeadowStance packs short-lived
 * state into an int, and MeadowApplyStance unpacks it, refreshing each timed flag to half a second
 * ahead.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        void MandAlarm(Player p)
        {
            // Only the horizontal distance counts, because y is zeroed. A player 3 units above and
            // 4 away gives d = 4, which is inside the 6.2 shriek radius. Outside that radius, or
            // when attacks are held or no heavy token is free, the enemy only turns to face the
            // player and plays a roar.
            if (dead || busy || !p) return;
            var to = p.Pos - Pos;
            to.y = 0f;
            var d = to.magnitude;
            if (d <= 6.2f && st != S.Windup && st != S.Lunge && !ElyTurn.HoldsAttacks(this)
                && AttackTokens.HeavyFree(this))
            {
                if (st == S.Idle || st == S.Return) Aggro();
                MandShriek(p);
                return;
            }
            var f = Flat(to);
            transform.rotation = Quaternion.LookRotation(f);
            SlashFx.Spawn(Pos + Vector3.up * 0.9f, f, 3.2f, 60f, Art.Hex("fff4d6"), 1f, 0.2f, 0.9f);
            Snd("roar", 0.16f, 0.08f);
        }

        /// <summary>
        /// Dig for 0.3 s, then travel underground toward the player for up to 1.5 s. Next, choose a
        /// landing spot and resolve a 1.8-radius circle telegraph that surfaces and hits. Every
        /// exit path ends in LtEnd, which releases busy.
        /// </summary>
        System.Collections.IEnumerator MandBurrowPop(Player p)
        {
            busy = true;
            // The cooldown is set before anything else, so an aborted attempt still costs the full
            // 8 s.
            ltCdB = 8f;
            BeginAttack(p.Pos - Pos);
            if (ltRig) ltRig.dig = 1f;
            float e = 0f;
            while (e < 0.3f && !dead && !Stunned) { e += Time.deltaTime; yield return null; }
            if (ltRig) ltRig.dig = 0f;
            if (dead || Stunned || !p || p.dead) { LtEnd(); yield break; }
            Burrow();
            ltUnder = true;
            e = 0f;
            while (e < 1.5f && !dead && p && !p.dead)
            {
                e += Time.deltaTime;
                var to = p.Pos - Pos;
                to.y = 0f;
                if (to.magnitude < 0.8f) break;
                transform.position = World.Move(Pos,
                    to.normalized * Mathf.Min(to.magnitude, 9f * Time.deltaTime), radius, out _);
                // Invulnerability is refreshed to at least 0.15 s every frame. It lapses about
                // 0.15 s after the last refresh.
                invuln = Mathf.Max(invuln, 0.15f);
                yield return null;
            }
            var landAt = Pos;
            landAt.y = 0f;
            bool landed = false;
            if (p && !p.dead)
            {
                var want = p.Pos;
                want.y = 0f;
                // The unit lands on the player's spot (nav-clamped when Nav.SafeOn) only if
                // HeroField.PathM from here is at most 2. Otherwise it surfaces where it already
                // is.
                if (HeroField.PathM(landAt, NavSize.S) <= 2f)
                {
                    landAt = Nav.SafeOn ? Nav.ClampTeleport(Pos, want, navSize) : want;
                    landed = true;
                }
            }
            // When no landing target was chosen, the unit stays underground and invulnerable for
            // another 2 s before surfacing in place.
            if (!landed)
            {
                e = 0f;
                while (e < 2f && !dead) { e += Time.deltaTime; invuln = Mathf.Max(invuln, 0.15f); yield return null; }
            }
            if (dead) { LtEnd(); yield break; }
            // The landing point is snapped to the nearest walkable spot and then resolved against
            // the unit's radius before the telegraph appears.
            transform.position = World.Resolve(World.NearestWalkable(landAt), radius);
            float wd = 0.9f * ElyRule.WindupMul(this);
            bool done = false;
            // The done flag is set only by this callback. The wait loop below also ends if the
            // unit dies or the telegraph object is gone.
            var tell = Telegraph.Circle(landAt, 1.8f, wd, LtCol, () =>
            {
                done = true;
                if (dead) return;
                // The ltUnder check keeps Surface from running twice, since the cleanup after the
                // wait loop surfaces too if the callback never ran.
                if (ltUnder) { ltUnder = false; Surface(); }
                Fx.Dust(landAt, 14, 4f, Game.CurrentMapDust);
                ImpactFlash.Spawn(landAt + Vector3.up * 0.5f, Art.Hex("ffd27a"), 1.1f, 0.12f, false);
                Combat.Circle(landAt, 1.8f, Team.Enemy,
                    u => LtHit(u, 1.1f, u.Pos - landAt, 4f));
                Snd("boom", 0.35f, 0.08f);
            }, this);
            tg = tell;
            while (!done && !dead && tell) { invuln = Mathf.Max(invuln, 0.15f); yield return null; }
            if (ltUnder) { ltUnder = false; Surface(); }
            LtEnd();
        }

        Enemy LtCampSaint()
        {
            // Returns the first living LotusSaint in the pack's alive list. Returns null when
            // there is no pack or no such member.
            if (pack == null) return null;
            for (int i = 0; i < pack.alive.Count; i++)
            {
                var e = pack.alive[i];
                if (e && !e.dead && e.kind == EnemyKind.LotusSaint) return e;
            }
            return null;
        }

        // ---------------- stag brain ----------------

        void StagChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Movement is always computed first, so attack checks never block the approach. By day
            // the stag chooses a close toss or a 3.5–7 unit bound. At night it uses the snip
            // instead of the toss and never attacks while ltCycle is 1.
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!LtReady) return;
            if (!LtNight)
            {
                // The toss returns at once, so the bound cannot also start in the same call.
                if (ltCdA <= 0f && dist <= 2.6f + p.radius + VesselLungeTime && BeyondToken()) { StagToss(p); return; }
                if (ltCdB <= 0f && dist >= 3.5f && dist <= 7f && BeyondToken()) StagBound(p, false);
                return;
            }
            if (ltCycle == 1) return;
            if (ltCdA <= 0f && dist <= 2.5f + p.radius + VesselLungeTime && BeyondToken()) { StagSnip(p); return; }
            if (ltCdB <= 0f && dist >= 3.5f && dist <= 7f && BeyondToken()) StagBound(p, true);
        }

        /// <summary>
        /// Runs a three-phase night timer scaled by LtPaperCycle (cy). Phase 0 lasts cy/3, phase 1
        /// lasts cy·0.2 with the edge on, and phase 2 lasts cy·1.4/3 with the edge off. For
        /// example, cy = 3 gives 1 s, 0.6 s and 1.4 s.
        /// </summary>
        void StagCycle(float dt, bool night)
        {
            // Outside night, or while busy or dawnstruck, the cycle returns to phase 0 and the
            // edge is switched off. LotusKit runs only if the phase actually changed.
            if (!night || ElyTurn.Busy(this) || elyDawnstruck)
            {
                if (ltCycle != 0)
                {
                    ltCycle = 0;
                    ElyRule.SetEdgeOn(this, false);
                    LotusKit();
                }
                // The timer is reset on every call outside night, so the first night phase 0
                // always starts at full length.
                ltCycleT = LtPaperCycle / 3f;
                ltTellDone = false;
                return;
            }
            float cy = LtPaperCycle;
            ltCycleT -= dt;
            switch (ltCycle)
            {
                case 0:
                    if (ltCycleT <= 0.15f && !ltTellDone && !busy && st != S.Windup && st != S.Lunge)
                    {
                        ltTellDone = true;
                        var glint = Vector3.up * (ltRig ? ltRig.ScaleOf : 1f);
                        // Three glows are placed at heights 1.5, 2.0 and 2.5 times the rig scale,
                        // and are shifted forward by 0.5, 0 and −0.5.
                        for (int i = 0; i < 3; i++)
                            Fx.Glow(Pos + glint * (1.5f + 0.5f * i) + transform.forward * (0.5f - 0.5f * i),
                                Art.Hex("fff4d6"), 1, 0.05f, 0.1f, 0.07f, 0.25f);
                    }
                    if (ltCycleT <= 0f)
                    {
                        // If the switch is blocked, phase 1 is retried every 0.15 s. ltTellDone is
                        // cleared, so the glint plays again right before each retry.
                        if (busy || st == S.Windup || st == S.Lunge || !ElyRule.SignatureAllowed(this)) { ltCycleT = 0.15f; ltTellDone = false; break; }
                        ltCycle = 1;
                        ltCycleT = cy * 0.2f;
                        ElyRule.SetEdgeOn(this, true);
                        LotusKit();
                    }
                    break;
                case 1:
                    if (ltCycleT <= 0f)
                    {
                        ltCycle = 2;
                        ltCycleT = cy * 1.4f / 3f;
                        ElyRule.SetEdgeOn(this, false);
                        LotusKit();
                    }
                    break;
                default:
                    if (ltCycleT <= 0f)
                    {
                        ltCycle = 0;
                        ltCycleT = cy / 3f;
                        ltTellDone = false;
                        LotusKit();
                    }
                    break;
            }
        }

        /// <summary>
        /// Origin and direction are captured now, so the cone lands where it was telegraphed even
        /// if the stag moves. The toss cooldown is 3 s, and atkCd runs 0.3 s past the windup.
        /// </summary>
        void StagToss(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float wd = 0.55f * ElyRule.WindupMul(this);
            tg = Telegraph.Cone(o, d, 2.6f, 90f, wd, LtCol, () =>
            {
                SlashFx.Spawn(o + Vector3.up * 1.6f, d, 2.4f, 90f, Art.Hex("f2ead8"), 1f, 0.14f, 1.4f);
                Combat.Cone(o, d, 2.6f, 90f, Team.Enemy, u => LtHit(u, 1f, d, 4f));
                Snd("hit", 0.4f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            ltCdA = 3f;
            atkCd = wd + 0.3f;
        }

        void StagBound(Player p, bool night)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            float len = 6f;
            // With Nav.SafeOn the rectangle is shortened to the open length ahead. Below 3 units
            // the bound is abandoned without starting an attack, and it is retried after 1.5 s.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            if (len < 3f) { ltCdB = 1.5f; return; }
            BeginAttack(d);
            float wd = 0.6f * ElyRule.WindupMul(this);
            tg = Telegraph.Rect(o, d, len, 1.4f, wd, LtCol, () =>
            {
                Combat.Rect(o, d, len, 1.4f, Team.Enemy, u => LtHit(u, 1.1f, d, 3f));
                // The dash stops short by the unit's radius. A 6-unit bound with radius 0.6 covers
                // 5.4 units in 0.3 s by day, with the arc pose. At night it covers the same
                // distance in 0.2 s without the arc.
                StartCoroutine(LtDash(d, Mathf.Max(0f, len - radius), night ? 0.2f : 0.3f, !night));
                Snd("dash", 0.45f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
            ltCdB = 5f;
            atkCd = wd + 0.4f;
        }

        /// <summary>
        /// Fires two cones angled 12° left and then 12° right. Only the second is stored in tg, and
        /// only the second puts the unit into Recover.
        /// </summary>
        void StagSnip(Player p)
        {
            Vector3 o = Pos;
            Vector3 a = Flat(p.Pos - o);
            BeginAttack(a);
            // The raw multiplier is the base windup here. The cones resolve at 0.45 and 0.7 of it,
            // and atkCd ends 0.3 s after the second cone.
            float wd = ElyRule.WindupMul(this);
            for (int i = 0; i < 2; i++)
            {
                Vector3 d = Quaternion.Euler(0f, i == 0 ? -12f : 12f, 0f) * a;
                bool last = i == 1;
                Telegraph tell = Telegraph.Cone(o, d, 2.5f, 70f, (i == 0 ? 0.45f : 0.7f) * wd, LtCol, () =>
                {
                    // The snip pose is raised after the first cone and lowered after the second.
                    if (ltRig) ltRig.snip = last ? 0f : 1f;
                    SlashFx.Spawn(o + Vector3.up * 1.5f, d, 2.3f, 70f, Art.Hex("ffb04a"), last ? -1 : 1, 0.12f, 1.4f);
                    Combat.Cone(o, d, 2.5f, 70f, Team.Enemy, u => LtHit(u, 1.2f, d, 2f));
                    Snd("dash", 0.35f, 0.08f);
                    if (last) { st = S.Recover; t = 0f; }
                }, this);
                if (last) tg = tell;
            }
            ltCdA = 3f;
            atkCd = 0.7f * wd + 0.3f;
        }

        /// <summary>
        /// Builds a hit of dmg × mul. Slow and bleed only raise values already on the hit, never
        /// lower them, and bleed deals 12% of dmg per second for the given duration. Statuses 3 and
        /// 4 apply only when Damage reports success on the local player.
        /// </summary>
        bool LtHit(Unit u, float mul, Vector3 dir, float knock,
                   float slow = 0f, float slowDur = 0f, int status = 0, float bleed = 0f)
        {
            if (!u) return false;
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            if (slowDur > 0f) { h.slow = Mathf.Max(h.slow, slow); h.slowDur = Mathf.Max(h.slowDur, slowDur); }
            if (bleed > 0f) { h.bleedDps = Mathf.Max(h.bleedDps, dmg * 0.12f); h.bleedDur = Mathf.Max(h.bleedDur, bleed); }
            bool w = u.Damage(h);
            if (w && u == Player.I)
            {
                if (status == 3) LotusStatus.Blossom(Player.I);
                else if (status == 4) LotusStatus.Daze(Player.I, 2f);
            }
            return w;
        }

        /// <summary>
        /// Each frame the unit moves toward from + dir·len·f rather than by a fixed step, so drift
        /// from collision is corrected. The dash ends early on the first blocked move. Lengths of
        /// 0.01 or less return without touching busy.
        /// </summary>
        System.Collections.IEnumerator LtDash(Vector3 dir, float len, float secs, bool arc = false)
        {
            if (len <= 0.01f) yield break;
            busy = true;
            float e = 0f;
            Vector3 from = Pos;
            while (e < secs && !dead)
            {
                e += Time.deltaTime;
                float f = Mathf.Clamp01(e / secs);
                if (arc && ltRig) ltRig.bound = f;
                // The pose is driven only on arcing dashes, and it is cleared when the dash ends
                // however it exits.
                transform.position = World.Move(Pos, from + dir * len * f - Pos, radius, out bool hit);
                if (hit) break;
                yield return null;
            }
            if (ltRig) ltRig.bound = 0f;
            busy = false;
        }

        void LtEnd()
        {
            // Clears busy and every rig pose channel. A dead unit keeps its state instead of
            // entering Recover.
            busy = false;
            if (ltRig) { ltRig.dig = 0f; ltRig.sting = 0f; ltRig.dive = 0f; ltRig.bound = 0f; ltRig.snip = 0f; ltRig.scream = 0f; }
            if (!dead) { st = S.Recover; t = 0f; }
        }

        bool LotusQaFire(string attack) => false;

        /// <summary>
        /// This relies on enum order: every kind declared between Puffseed and Mossward counts as
        /// meadow.
        /// </summary>
        bool IsMeadowKind => kind >= EnemyKind.Puffseed && kind <= EnemyKind.Mossward;

        Color MdCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;
        bool MdNight => elyNight && !elyUnturned;
        /// <summary>
        /// Attacks need the cooldown elapsed, the unit not busy or dawnstruck, and both the rule
        /// and turn checks passing.
        /// </summary>
        bool MdReady => atkCd <= 0f && !busy && !elyDawnstruck
                          && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this);

        /// <summary>
        /// Returns base stats for the four meadow kinds. Any other kind gets default and false, so
        /// callers can chain lookups.
        /// </summary>
        static bool MeadowDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Puffseed:
                    d = new EnemyDef
                    {
                        name = "Puffseed", arch = Archetype.Hop,
                        hp = 260f, dmg = 56f, speed = 5f, range = 1.6f, xp = 70f,
                        radius = 0.45f, height = 0.8f, aggro = RmWideAfter, element = Element.Physical
                    };
                    return true;
                case EnemyKind.Mochihare:
                    d = new EnemyDef
                    {
                        name = "Mochihare", arch = Archetype.Lunge,
                        hp = 1150f, dmg = 98f, speed = 6.8f, range = 2.2f, xp = 290f,
                        radius = 0.6f, height = 1.9f, aggro = 15f, element = Element.Physical
                    };
                    return true;
                case EnemyKind.Chimeback:
                    d = new EnemyDef
                    {
                        name = "Chimeback", arch = Archetype.Support,
                        hp = 1500f, dmg = 70f, speed = 2.2f, range = 9f, xp = 320f,
                        radius = 0.9f, height = 2.6f, aggro = 14f, element = Element.Arcane
                    };
                    return true;
                case EnemyKind.Mossward:
                    d = new EnemyDef
                    {
                        name = "Mossward", arch = Archetype.Slam,
                        hp = 4500f, dmg = 160f, speed = 2.6f, range = 3.6f, xp = 680f,
                        radius = 1.5f, height = 3.6f, aggro = 0f, element = Element.Physical
                    };
                    return true;
                default:
                    d = default;
                    return false;
            }
        }

        /// <summary>
        /// Supplies the night identity of each meadow kind in the same way. Other kinds return
        /// default and false.
        /// </summary>
        static bool MeadowNight(EnemyKind k, out ElyNightDef n)
        {
            switch (k)
            {
                case EnemyKind.Puffseed:
                    n = new ElyNightDef { name = "Cinderburr", overlay = "ely_puffseed",
                        speed = 1.48f, window = 1.0f, role = ElyRole.Swarm, element = Element.Fire };
                    return true;
                case EnemyKind.Mochihare:
                    n = new ElyNightDef { name = "Pestle Hare", overlay = "ely_mochihare",
                        speed = 1.2058823f, window = TallyWalk, role = ElyRole.Standard, element = Element.Physical };
                    return true;
                case EnemyKind.Chimeback:
                    n = new ElyNightDef { name = "Knellwalker", overlay = "ely_chimeback",
                        speed = 1.5454545f, window = 1.3f, role = ElyRole.Standard, element = Element.Arcane };
                    return true;
                case EnemyKind.Mossward:
                    n = new ElyNightDef { name = "Emberward", overlay = "ely_mossward",
                        speed = 1.1538461f, window = 1.4f, role = ElyRole.Heavy, element = Element.Fire };
                    return true;
                default:
                    n = default;
                    return false;
            }
        }

        /// <summary>
        /// A value below 1 scales the first kit multiplier and a value above 1 scales the second
        /// (see MeadowKit). Kinds outside the meadow set return a neutral 1.
        /// </summary>
        static float MeadowNightTake(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.Puffseed:  return LiveConfig.F("ely.puff.nightTake", 0.86f, 0.8f, 1.2f);
                case EnemyKind.Mochihare: return LiveConfig.F("ely.hare.nightTake", 1.17f, 0.8f, 1.2f);
                case EnemyKind.Chimeback: return LiveConfig.F("ely.chime.nightTake", 1.00f, 0.8f, 1.2f);
                case EnemyKind.Mossward:  return LiveConfig.F("ely.moss.nightTake", 0.92f, 0.8f, 1.2f);
                default: return 1f;
            }
        }

        // ---------------- shared wiring ----------------

        bool MeadowVisual(float scale)
        {
            // Fails without side effects if no meadow rig can be built. Otherwise the rig becomes
            // the shared crig, and Mossward also gets a 14 leash and plate meshes.
            mdRig = ElyRigs.BuildMeadow(visual, this, kind, scale, corrupted);
            if (!mdRig) return false;
            crig = mdRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            if (kind == EnemyKind.Mossward)
            {
                leashR = 14f;
                mdRig.BuildPlates();
            }
            MeadowProps.Ensure(this);
            return true;
        }

        Vector3 MdBed
        {
            get
            {
                // The home position is read once, flattened to ground height and cached for every
                // later read.
                if (!mdBedSet) { mdBed = ElyTurn.HomeOf(this); mdBed.y = 0f; mdBedSet = true; }
                return mdBed;
            }
        }

        void MeadowOnFace(bool night)
        {
            // Clears all rig poses and transient timers on each day/night flip. Puppets stop after
            // this visual reset and skip the behaviour changes below.
            if (mdRig)
            {
                mdRig.crouch = 0f; mdRig.air = 0f; mdRig.spin = 0f; mdRig.raise = 0f;
                mdRig.pound = 0f; mdRig.water = 0f; mdRig.bow = 0f; mdRig.sleep = 0f; mdRig.stand = 0f;
                mdRig.arcHeight = 14f;
            }
            mdAir = false;
            mdCrouchUntil = 0f;
            mdRelayAt = -1f;
            mdCalled = false;
            if (kind == EnemyKind.Mossward)
                aggroR = night ? 13f : 0f;
            if (puppet) return;
            switch (kind)
            {
                case EnemyKind.Puffseed:
                    elyDormant = false;
                    mdDozeT = 0f;
                    break;
                case EnemyKind.Mossward:
                    if (night)
                    {
                        elyDormant = false;
                        mdProvoked = false;
                        mdFinchesDue = true;
                    }
                    else
                    {
                        MdReturnFinches(10f);
                        if (mdPlates > 0)
                        {
                            Fx.Burst(Pos + Vector3.up * 2f, Art.Hex("3a3044"), 6 * mdPlates, 3f, 0.1f, 0.6f, 0.4f);
                            mdPlates = 0;
                        }
                        mdFinchesDue = false;
                        // By day the Mossward stays provoked only if it was hurt or fighting
                        // within the last 6 s. Otherwise it goes dormant and drops out of chase.
                        bool hurt = Time.time - Mathf.Max(lastHurtTime, lastFightT) < 6f;
                        mdProvoked = hurt;
                        elyDormant = !hurt;
                        if (!hurt && st == S.Chase) st = S.Idle;
                        mdTendPh = 0; mdTendT = 2f;
                    }
                    break;
            }
            MeadowKit();
        }

        void MeadowKit()
        {
            if (puppet || !IsMeadowKind) return;
            // The first multiplier (s) collects reductions and the second (g) collects increases.
            // For example, a night Mossward with 2 plates gets s = 0.92 × 0.92² ≈ 0.779, and ×0.9
            // more under a dirge ≈ 0.701.
            float s = 1f, g = 1f;
            bool night = MdNight;
            bool dirge = Time.time < mdDirgeUntil;
            bool crouch = Time.time < mdCrouchUntil;
            if (night)
            {
                float m = MeadowNightTake(kind);
                if (m < 1f) s *= m; else g *= m;
            }
            if (mdPlates > 0) s *= Mathf.Pow(0.92f, mdPlates);
            if (dirge) s *= 0.9f;
            if (crouch) g *= 1.25f;
            // Bit 0 is night, bit 1 dirge and bit 2 crouch, with the plate count from bit 3 up.
            // Night with 2 plates gives 1 | 16 = 17.
            int key = (night ? 1 : 0) | (dirge ? 2 : 0) | (crouch ? 4 : 0) | (mdPlates << 3);
            mdKitKey = key;
            ElyRule.SetKit(this, s, g);
        }

        int MdKitKeyNow
        {
            get
            {
                float now = Time.time;
                // Uses the same bit layout as MeadowKit but evaluates timers now. An expiring
                // dirge or crouch changes the key and triggers a kit refresh.
                return (MdNight ? 1 : 0) | (now < mdDirgeUntil ? 2 : 0)
                     | (now < mdCrouchUntil ? 4 : 0) | (mdPlates << 3);
            }
        }

        int MeadowStance()
        {
            // Bit meanings depend on kind; bit 1, for example, is crouch for Mochihare and
            // provoked for Mossward. Bit 8 is shared and means plates or dirge, and Mossward
            // plates are capped at 3 in bits 4–5.
            int b = 0;
            float n = Time.time;
            switch (kind)
            {
                case EnemyKind.Mochihare:
                    if (n < mdCrouchUntil) b |= 1;
                    if (mdAir) b |= 2;
                    break;
                case EnemyKind.Chimeback:
                    if (n < mdSilenceUntil) b |= 2;
                    if (n < mdRingUntil) b |= 4;
                    break;
                case EnemyKind.Mossward:
                    if (mdProvoked && !MdNight) b |= 1;
                    if (n < mdWarnUntil) b |= 2;
                    b |= (Mathf.Min(3, mdPlates) & 3) << 4;
                    break;
            }
            if (mdPlates > 0 || n < mdDirgeUntil) b |= 8;
            return b;
        }

        void MeadowApplyStance(int bits)
        {
            int prev = mdStanceIn;
            mdStanceIn = bits;
            float n = Time.time;
            switch (kind)
            {
                case EnemyKind.Mochihare:
                    // Timed flags are restored to half a second from now, so they lapse unless a
                    // later stance renews them.
                    mdCrouchUntil = (bits & 1) != 0 ? n + 0.5f : 0f;
                    mdAir = (bits & 2) != 0;
                    break;
                case EnemyKind.Chimeback:
                    mdSilenceUntil = (bits & 2) != 0 ? n + 0.5f : 0f;
                    if ((bits & 4) != 0 && (prev & 4) == 0)   // edge, not hold
                    {
                        if (mdRig) mdRig.ring = 1f;
                        if (!MdNight) MdAlarmWake(this);
                    }
                    break;
                case EnemyKind.Mossward:
                    mdProvoked = (bits & 1) != 0;
                    mdWarnUntil = (bits & 2) != 0 ? n + 0.5f : 0f;
                    mdPlates = (bits >> 4) & 3;
                    break;
            }
            // Bit 8 is set by plates as well as by dirge, so dirge is restored only when no plates
            // came through. Bits 8 | 32 give two plates and no dirge.
            mdDirgeUntil = ((bits & 8) != 0 && mdPlates == 0) ? n + 0.5f : 0f;
        }

        void MeadowFlair(float dt)
        {
            if (!mdRig) return;
            float n = Time.time;
            bool night = MdNight;
            if (!mdWashCleared)
            {
                mdWashCleared = true;
                // Runs once per unit and clears the glow of non-rare elite or corrupted units.
                if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
            }
            bool crouch = n < mdCrouchUntil;
            // Crouch eases at 5 per second and is driven only when idle or a puppet. Airborne pose
            // is eased only on puppets, rising at 4 and falling at 9 per second.
            if (puppet || !busy) mdRig.crouch = Mathf.MoveTowards(mdRig.crouch, crouch ? 1f : 0f, dt * 5f);
            if (puppet) mdRig.air = Mathf.MoveTowards(mdRig.air, mdAir ? 1f : 0f, dt * (mdAir ? 4f : 9f));
            mdRig.silenced = n < mdSilenceUntil;
            mdRig.shake = Mathf.MoveTowards(mdRig.shake, n < mdWarnUntil ? 1f : 0f, dt * 6f);
            mdRig.sleep = Mathf.MoveTowards(mdRig.sleep,
                (elyDormant && kind == EnemyKind.Puffseed) ? 1f : 0f, dt * 1.5f);
            // Plates are shown only at night.
            mdRig.SetPlates(night ? mdPlates : 0);

            if (kind == EnemyKind.Mochihare) MdMortar(dt, night);

            if (puppet) return;
            mdCdA -= dt; mdCdB -= dt; mdCdC -= dt; mdCdD -= dt;
            // While the hymn lasts, the attack cooldown drains an extra 15% faster.
            if (n < mdHymnUntil && atkCd > 0f) atkCd -= dt * 0.15f;
            if (kind == EnemyKind.Mossward && !night) MossDay(dt);

            mdTickT -= dt;
            if (mdTickT > 0f) return;
            // Kind ticks run about every 0.25 s, offset by netId & 3 hundredths to spread units
            // out. For example, netId 7 gives 0.28 s.
            mdTickT = 0.25f + (netId & 3) * 0.01f;
            if (MdKitKeyNow != mdKitKey) MeadowKit();
            switch (kind)
            {
                case EnemyKind.Puffseed:  PuffTick(night); break;
                case EnemyKind.Mochihare: HareTick(night); break;
                case EnemyKind.Chimeback: ChimeTick(night); break;
                case EnemyKind.Mossward:  MossTick(night); break;
            }
            MeadowBurrs.Tick();
        }

        void MeadowChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            // Kinds outside the meadow set fall back to the placeholder chase.
            switch (kind)
            {
                case EnemyKind.Puffseed:  PuffChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Mochihare: HareChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Chimeback: ChimeChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Mossward:  MossChase(p, to, dist, dt, ref desired, ref spdMul); break;
                default: ElyPlaceholderChase(p, to, dist, dt, ref desired, ref spdMul); return;
            }
        }

        void MeadowDamage(ref Hit h)
        {
            // Ghost sources do not count as player hits.
            bool playerHit = h.source && h.source.team == Team.Player && !Ghosts.Is(h.source);
            switch (kind)
            {
                case EnemyKind.Puffseed:
                    if (elyDormant && playerHit)
                    {
                        elyDormant = false;
                        // The negative doze counter means roughly 10 s of quarter-second ticks
                        // before the Puffseed can doze again.
                        mdDozeT = -6f;
                    }
                    break;
                case EnemyKind.Chimeback:
                    // Damage-over-time is ignored, and no hits are counted while already silenced.
                    if (h.source && !h.isDot && Time.time >= mdSilenceUntil)
                    {
                        Vector3 fromD = Flat(h.source.Pos - Pos);
                        // A dot product below −0.7071 means the source is within 45° of directly
                        // behind.
                        if (Vector3.Dot(transform.forward, fromD) < -0.7071f)
                        {
                            // Hits are counted in a 4 s window that starts at the first counted
                            // hit. The third rear hit within that window silences the Chimeback
                            // for 5 s and resets the count.
                            if (Time.time - mdClapT0 > 4f) { mdClapT0 = Time.time; mdClapN = 0; }
                            if (++mdClapN >= 3)
                            {
                                mdClapN = 0;
                                mdSilenceUntil = Time.time + 5f;
                                Fx.Dust(Pos - transform.forward * radius + Vector3.up * 1.2f, 10, 1.6f,
                                    new Color(0.62f, 0.6f, 0.66f, 0.8f));
                                Snd("block", 0.4f, 0.08f);
                            }
                        }
                    }
                    break;
                case EnemyKind.Mossward:
                    if (!MdNight && !mdProvoked && playerHit) MdProvoke();
                    // At night, a hit with knockback of 4 or more strips one plate and recomputes
                    // the kit. It then drops a stunned Puffseed on the side the hit came from, or
                    // the back when the hit has no direction, with a burst if the spawn fails.
                    if (MdNight && mdPlates > 0 && h.knock >= 4f)
                    {
                        mdPlates--;
                        MeadowKit();
                        Vector3 at = Pos + Flat(h.dir.sqrMagnitude > 0.01f ? h.dir : -transform.forward) * (radius + 0.6f);
                        var gift = MdSpawnMechanic(EnemyKind.Puffseed, at);
                        if (gift) gift.stunT = 1.5f;
                        else Fx.Burst(at + Vector3.up * 0.6f, Art.Hex("3a3044"), 8, 3f, 0.1f, 0.5f, 0.4f);
                    }
                    break;
            }
        }

        bool MeadowDieEarly() => false;

        void MeadowDie(bool credit)
        {
            bool night = MdNight;
            Vector3 c = Pos + Vector3.up * height * 0.5f;
            if (night)
            {
                Fx.Burst(c, Art.Hex("3a3044"), 8, 3.5f, 0.12f, 0.6f, 0.5f);
                Fx.Glow(c, Art.Hex("ffb04a"), 6, radius, 1.6f, 0.08f, 0.9f);
                Snd("thud", 0.35f, 0.08f);
            }
            else
            {
                Fx.Burst(c, Art.Hex("f2ead8"), 6, 2f, 0.1f, 1.2f, 0.25f);
                if (kind == EnemyKind.Chimeback) Snd("chime", 0.25f, 0.08f);
                if (kind == EnemyKind.Mossward) ElyTurnFx.Petals(Pos, radius + 0.5f, 10);
            }
            // Puppets get only the effects, and the burr burst happens only on a non-puppet
            // Puffseed at night.
            if (puppet) return;
            if (kind == EnemyKind.Puffseed && night) MdBurrBurst();
        }

        void MeadowEco(float dt)
        {
            mdEcoT -= dt;
            // Throttled to 0.25 s. Only a night Puffseed that is not busy tries to take a plate.
            if (mdEcoT > 0f) return;
            mdEcoT = 0.25f;
            if (kind == EnemyKind.Puffseed && MdNight && !busy) MdTryPlate();
        }

        void PuffTick(bool night)
        {
            if (night) return;
            bool idle = st == S.Idle;
            var moss = MdCampMossward();
            // Safety needs an unprovoked daytime camp Mossward within 8 units, where 64 is 8
            // squared.
            bool safe = moss && !moss.mdProvoked && !moss.MdNight
                        && (moss.Pos - Pos).sqrMagnitude < 64f;
            if (elyDormant)
            {
                // A dormant Puffseed wakes when the camp Mossward is provoked, when it is neither
                // safe nor in pollen, when hurt within the last second, or when already chasing.
                if ((moss && moss.mdProvoked) || (!safe && !MeadowInPollen(Pos))
                    || Time.time - lastHurtTime < 1f || st == S.Chase)
                {
                    elyDormant = false;
                    mdDozeT = -6f;
                    if (st == S.Idle && moss && moss.mdProvoked) Aggro();
                }
                return;
            }
            mdDozeT += 0.25f;
            // The Puffseed dozes only when idle, safe or in pollen, with the counter above 4 (at
            // least 17 ticks from zero) and no damage for 10 s.
            if (idle && (safe || MeadowInPollen(Pos)) && mdDozeT > 4f
                && Time.time - lastHurtTime > 10f)
            {
                elyDormant = true;
                return;
            }
            // While idle, each tick has a 4% chance of a small puff effect.
            if (idle && UnityEngine.Random.value < 0.04f)
                Fx.Burst(Pos + Vector3.up * 0.5f, Art.Hex("f2ead8"), 3, 1.2f, 0.06f, 1.4f, 0.6f);
        }

        static bool MeadowInPollen(Vector3 p) => BiomeHazards.ElyInPollen(p);
    }
}
