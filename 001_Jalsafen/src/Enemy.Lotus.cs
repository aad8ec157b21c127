/*
 * Drives four lotus enemy kinds and a telegraphed lane charge, plus the dash and damage helpers
 * those attacks share. LotusDef, LotusNight and LotusNightTake are static tables keyed by kind.
 * LotusVisual builds the rig, and LotusFlair then runs every frame: it calls LtInit once, pushes
 * state into the rig, counts down cooldowns and, roughly every quarter second, reapplies the
 * damage kit and runs the per-kind tick. LotusOnFace resets per-phase state when day or night
 * takes over and ends in LotusKit, which turns night, plates, fragility and the stag's paper cycle
 * into dealt and taken multipliers. LotusStance packs that state into bits, LotusApplyStance
 * restores it, and LotusDamage adjusts incoming hits.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// Measures a clear lane from the enemy's ground position toward the player, capped at
        /// RmWideAfter and, with nav on, by the open nav length. If the lane is shorter than 6
        /// units it falls back to CairnCoil when in reach, and otherwise begins a telegraphed
        /// charge. It returns true only when one of the two attacks starts.
        /// </summary>
        private bool CairnCharge(Player p, float dist)
        {
            // o is the position with height zeroed, and d is the player offset from there passed
            // through Flat; both are captured by the telegraph callback below.
            Vector3 o = Pos; o.y = 0; Vector3 d = Flat(p.Pos - o);
            float len = RmWideAfter;
            // Mathf.Min keeps the RmWideAfter cap even if OpenLength reports a longer open run.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
            if (len < 6f)
            {
                // On the short-lane path latCdA becomes 2, far below the 9 set after a real
                // charge, so the lane attack becomes available again sooner.
                latCdA = 2f;
                // Coil reach is 3.4 plus the player's radius plus 0.5. For example, a player
                // radius of 0.5 gives a reach of 4.4.
                if (latCdD <= 0f && dist <= 3.4f + p.radius + 0.5f && BeyondToken())
                {
                    CairnCoil();
                    return true;
                }
                return false;
            }
            // The long-lane branch also needs BeyondToken. Failing it returns false without
            // touching any cooldowns.
            if (!BeyondToken()) return false;
            BeginAttack(d);
            latAtk = 5;
            // The same windup w feeds the heavy token, the telegraph and atkCd, so the three stay
            // in step when WindupMul changes it.
            float w = 1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            // The lambda is the telegraph's payload. It hits a 2-wide rectangle along the captured
            // lane and then starts the dash, so the damage lands where the warning was drawn even
            // if the enemy has moved since.
            tg = Telegraph.Rect(o, d, len, 2f, w, LatCol,
                () => { Combat.Rect(o, d, len, 2f, Team.Enemy, u =>
                            LatHit(u, 1.4f, d, 5f));
                        Fx.Dust(o + d * 1.5f, 12, 3.5f, Game.CurrentMapDust);
                        Snd("heavy", EmergeDur, 0.08f);
                        StartCoroutine(CairnChargeGo(o, d, len)); }, this);
            latCdA = 9f;
            // The next attack is blocked for the windup plus 0.8. With w = 1 that is 1.8.
            atkCd = w + 0.8f;
            return true;
        }

        /// <summary>
        /// Holds busy through both the dash and a 1.5-second recovery, then LatEnd releases it. The
        /// dash target stops one radius short of the lane end. For example, len 10 and radius 1
        /// give a target 9 units out.
        /// </summary>
        private IEnumerator CairnChargeGo(Vector3 o, Vector3 d, float len)
        {
            busy = true;
            st = S.Lunge; t = 0f;
            // Mathf.Max(0) keeps the target from landing behind the origin when the lane is
            // shorter than the body radius.
            Vector3 to = o + d * Mathf.Max(0f, len - radius);
            to.y = 0;
            if (Nav.SafeOn) to = Nav.ClampTeleport(o, to, navSize, false);
            // The duration is distance over 10, clamped between VesselLungeTime and 0.8. A 9-unit
            // dash gives 0.9, which is clamped to 0.8.
            yield return LatDashTo(to, Mathf.Clamp((to - o).magnitude / 10f, VesselLungeTime, 0.8f));
            if (!dead)
            {
                // The exposed window and recovery only apply if the enemy survived the dash.
                // Either way LatEnd runs and clears busy.
                latExposedUntil = Time.time + 1.5f;
                st = S.Recover; t = 0f;
                float e = 0f;
                // The wait counts frame time up to 1.5 seconds and stops early if the enemy dies.
                while (e < 1.5f && !dead)
                {
                    e += Time.deltaTime;
                    yield return null;
                }
            }
            LatEnd();
        }

        /// <summary>
        /// Returns false for a null target and otherwise whatever u.Damage reports. After the hit
        /// is built, its direction is explicitly set to the lane direction.
        /// </summary>
        private bool LatHit(Unit u, float mul, Vector3 dir, float knock)
        {
            if (u == null) return false;
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock, 0);
            h.dir = dir;
            return u.Damage(h);
        }

        /// <summary>
        /// Damages other enemies, not players, inside a lane when width is positive, or inside a
        /// cone of the given full angle in degrees when width is zero or less. Puppets, illusions,
        /// props, bosses, soul-mode enemies and two listed kinds are skipped. Hits are unblockable
        /// and scaled by ElyRule.DamageMul.
        /// </summary>
        private void LatFriendly(Vector3 o, Vector3 d, float len, float width,
            float angle, float mul, float knock)
        {
            // side is d rotated a quarter turn on the ground plane. For d = (1,0,0), side is
            // (0,0,-1).
            Vector3 side = new Vector3(d.z, 0, -d.x);
            float amt = dmg * mul * ElyRule.DamageMul(this);
            // The cone test compares against the cosine of half the angle. A 90-degree cone gives
            // cos 45°, about 0.707.
            float cosA = Mathf.Cos(angle * 0.5f * Mathf.Deg2Rad);
            // Iterating backward keeps the indices valid if a Damage call removes entries from
            // Active.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                Enemy e = Active[i];
                if (e == null || e == this || e.dead) continue;
                if (e.puppet || e.illusion || e.isProp || e.isBoss) continue;
                if (e.soulMode != SoulMode.None) continue;
                if (e.kind == EnemyKind.Tessera || e.kind == EnemyKind.LivingHalo) continue;
                Vector3 rel = e.Pos - o; rel.y = 0;
                if (width > 0f)
                {
                    float fwd = Vector3.Dot(rel, d);
                    float across = Mathf.Abs(Vector3.Dot(rel, side));
                    // Both bounds are padded by the victim's radius so that partial overlap
                    // counts. With len 5 and radius 0.5, forward distances from -0.5 to 5.5 pass.
                    if (fwd < -e.radius || fwd > len + e.radius) continue;
                    if (across > width * 0.5f + e.radius) continue;
                }
                else
                {
                    if (rel.magnitude > len + e.radius) continue;
                    // A victim almost exactly at the origin skips the angle test, which avoids
                    // dividing by a near-zero length. It is hit as long as the range test passed.
                    if (rel.magnitude > 0.01f && Vector3.Dot(rel / rel.magnitude, d) < cosA) continue;
                }
                // Knockback points away from the origin, falling back to the lane direction when
                // the victim sits on top of it.
                e.Damage(new Hit { amount = amt, source = this,
                    dir = rel.sqrMagnitude > 0.0001f ? rel : d, knock = knock,
                    element = def.element, unblockable = true });
            }
        }

        /// <summary>
        /// A point-only lane test with no radius padding. Points behind the origin or past len are
        /// out, and halfW is half the lane width. fw reads as a distance only when d has unit
        /// length.
        /// </summary>
        private static bool LatInLane(Vector3 p, Vector3 o, Vector3 d, float len, float halfW)
        {
            Vector3 rel = p - o;
            rel.y = 0;
            float fw = Vector3.Dot(rel, d);
            if (fw < 0 || fw > len) return false;
            Vector3 side = new Vector3(d.z, 0, -d.x);
            return Mathf.Abs(Vector3.Dot(rel, side)) <= halfW;
        }

        /// <summary>
        /// A standalone dash that owns busy. The target is flattened and nav-clamped, and busy is
        /// cleared afterwards even if the dash ended because the enemy died.
        /// </summary>
        private IEnumerator LatDash(Vector3 end, float secs)
        {
            busy = true;
            end.y = 0;
            if (Nav.SafeOn) end = Nav.ClampTeleport(Pos, end, navSize, false);
            yield return LatDashTo(end, secs);
            busy = false;
        }

        // Used as a yield mid-coroutine, where 'busy' belongs to the outer action.
        private IEnumerator LatDashTo(Vector3 end, float secs)
        {
            // Each frame targets the lerped point and moves by its offset from the current
            // position through World.Move, so collision still applies. A stop result ends the dash
            // early. secs is floored at 0.01 to avoid a zero division, and the loop never runs
            // when secs is zero or less.
            Vector3 from = Pos;
            float t = 0;
            while (t < secs && !dead)
            {
                t += Time.deltaTime;
                // The step is measured from the actual Pos rather than from the last lerp point,
                // so ground lost to a blocked move is not carried into later steps.
                Vector3 to = Vector3.Lerp(from, end, Mathf.Clamp01(t / Mathf.Max(0.01f, secs)))
                             - Pos; to.y = 0;
                transform.position = World.Move(Pos, to, radius, out bool stop);
                if (stop) break;
                yield return null;
            }
        }

        /// <summary>
        /// Clears the lane-attack flags. The Recover state is set only when the enemy is alive, so
        /// a dead enemy's state is left alone.
        /// </summary>
        private void LatEnd()
        {
            busy = false;
            latCharge = 0f;
            latAim = false;
            if (!dead)
            {
                st = S.Recover;
                t = 0f;
            }
        }

        private bool LatticeQaFire(string attack) => false;

        /// <summary>
        /// These four kinds are the ones the per-kind switches below handle. LotusKit exits early
        /// for any other kind.
        /// </summary>
        private bool IsLotusKind
            => kind == EnemyKind.LotusSaint || kind == EnemyKind.Vesperwing
               || kind == EnemyKind.Mandragore || kind == EnemyKind.TopiaryStag;

        private Color LtCol => rare ? Telegraph.RareColor : Telegraph.EnemyColor;

        /// <summary>
        /// Night behaviour applies only while the enemy is in night and not marked unturned.
        /// </summary>
        private bool LtNight => elyNight && !elyUnturned;

        /// <summary>
        /// An attack may start only with no cooldown, not busy, not dawnstruck, and with both
        /// ElyRule and ElyTurn allowing it.
        /// </summary>
        private bool LtReady => atkCd <= 0f && !busy && !elyDawnstruck
            && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this);

        internal static float LtBloomDur => LiveConfig.F("ely.bloom.dur", 8f, 4f, RmWideAfter);
        internal static float LtHuskLife => LiveConfig.F("ely.husk.life", 4f, 2f, 6f);
        private static float LtPaperCycle => LiveConfig.F("ely.paper.cycle", 3f, 2.5f, 4f);
        private static float LtPaperExposed => LiveConfig.F("ely.paper.exposed", 1.15f, 1f, 1.3f);
        private static float LtSaintRing => LiveConfig.F("ely.saint.ring", 7f, 4f, 10f);

        /// <summary>
        /// Base stats per lotus kind. For any other kind it returns false and a default def.
        /// </summary>
        private static bool LotusDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.LotusSaint:
                    d = new EnemyDef { name = "Lotus Saint", arch = Archetype.Slam, hp = 2400f, dmg = 140f,
                        speed = 2f, range = 3.4f, xp = 440f, radius = 1f, height = 3.4f, aggro = 7f,
                        element = Element.Water };
                    return true;
                case EnemyKind.Vesperwing:
                    d = new EnemyDef { name = "Vesperwing", arch = Archetype.Lunge, hp = 1050f, dmg = 96f,
                        speed = 7.5f, range = 8f, xp = 290f, radius = 0.6f, height = 1.6f, aggro = 16f,
                        element = Element.Water };
                    return true;
                case EnemyKind.Mandragore:
                    d = new EnemyDef { name = "Mandragore", arch = Archetype.Ranged, hp = 700f, dmg = 70f,
                        speed = 5.4f, range = 6f, xp = 180f, radius = 0.5f, height = TallyWalk, aggro = 3f,
                        element = Element.Arcane };
                    return true;
                case EnemyKind.TopiaryStag:
                    d = new EnemyDef { name = "Topiary Stag", arch = Archetype.Lunge, hp = 1800f, dmg = 125f,
                        speed = 7.2f, range = 2.6f, xp = 360f, radius = 0.8f, height = 2.3f, aggro = 15f,
                        element = Element.Physical };
                    return true;
                default:
                    d = default(EnemyDef);
                    return false;
            }
        }

        /// <summary>
        /// Night-form overrides per lotus kind, with the same false-and-default result for other
        /// kinds.
        /// </summary>
        private static bool LotusNight(EnemyKind k, out ElyNightDef n)
        {
            switch (k)
            {
                case EnemyKind.LotusSaint:
                    n = new ElyNightDef { name = "Crimson Saint", overlay = "ely_lotussaint", speed = 1.8f,
                        window = 1.4f, role = ElyRole.Standard, element = Element.Fire };
                    return true;
                case EnemyKind.Vesperwing:
                    n = new ElyNightDef { name = "Vesperwing, imago", overlay = "ely_vesperwing", speed = TallyWalk,
                        window = 1.3f, role = ElyRole.Standard, element = Element.Fire };
                    return true;
                case EnemyKind.Mandragore:
                    n = new ElyNightDef { name = "Screaming Mandragore", overlay = "ely_mandragore", speed = 1f,
                        window = 1f, role = ElyRole.Swarm, element = Element.Arcane };
                    return true;
                case EnemyKind.TopiaryStag:
                    n = new ElyNightDef { name = "Paper-Cut Stag", overlay = "ely_topiarystag", speed = 1.0555556f,
                        window = TallyWalk, role = ElyRole.Standard, element = Element.Physical };
                    return true;
                default:
                    n = default(ElyNightDef);
                    return false;
            }
        }

        /// <summary>
        /// The night damage factor per kind, or 1 for other kinds. LotusKit applies a factor below
        /// 1 to damage dealt, and a factor of 1 or more to damage taken.
        /// </summary>
        private static float LotusNightTake(EnemyKind k)
        {
            switch (k)
            {
                case EnemyKind.LotusSaint: return LiveConfig.F("ely.saint.nightTake", 1.05f, 0.8f, TallyWalk);
                case EnemyKind.Vesperwing: return LiveConfig.F("ely.vesper.nightTake", 1.05f, 0.8f, TallyWalk);
                case EnemyKind.Mandragore: return LiveConfig.F("ely.mandra.nightTake", 1.1f, 0.8f, TallyWalk);
                case EnemyKind.TopiaryStag: return LiveConfig.F("ely.stag.nightTake", 1.03f, 0.8f, TallyWalk);
                default: return 1f;
            }
        }

        /// <summary>
        /// Returns false when no rig is built, leaving crig unchanged. On success it prebuilds the
        /// overlays, hooks status handling, and for a non-rare saint makes sure its props exist.
        /// </summary>
        private bool LotusVisual(float scale)
        {
            ltRig = ElyRigs.BuildLotus(visual, this, kind, scale, corrupted);
            if (ltRig == null) return false;
            crig = ltRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            LotusStatus.Hook();
            if (kind == EnemyKind.LotusSaint && !rare) LotusProps.Ensure(this);
            return true;
        }

        /// <summary>
        /// Runs once, guarded by ltInit and called from LotusFlair. A rare saint uses home as its
        /// pond centre with the fixed PondR. Other saints read their pond from LotusProps and,
        /// unless they are puppets, are moved inside it when they stand within 0.6 of the rim or
        /// outside it.
        /// </summary>
        private void LtInit()
        {
            ltInit = true;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    if (rare)
                    {
                        ltPondC = home; ltPondC.y = 0;
                        ltPondR = LotusProps.PondR;
                    }
                    else
                    {
                        LotusProps.PondOf(this, out ltPondC, out ltPondR);
                        if (!puppet)
                        {
                            Vector3 rel = Pos - ltPondC; rel.y = 0;
                            // With a pond radius of 5, a saint more than 4.4 from the centre is
                            // moved to a spot inside.
                            if (rel.magnitude > ltPondR - 0.6f)
                            {
                                Vector3 spot = LotusProps.Spot(this, ltPondC, ltPondR);
                                if (Nav.SafeOn) spot = Nav.ClampTeleport(ltPondC, spot, navSize, false);
                                transform.position = World.Resolve(World.NearestWalkable(spot, 60), radius);
                            }
                            home = Pos;
                        }
                    }
                    // The leash reaches past the pond rim by 9 by day and 18 at night. For
                    // example, a pond of radius 5 gives 14 or 23.
                    leashR = ltPondR + (LtNight ? 18f : 9f);
                    return;
                case EnemyKind.Mandragore:
                {
                    // A non-puppet, non-rare mandragore standing within the saint pond radius plus
                    // 0.8 is pushed out to that radius plus 1.3 and made its new home.
                    if (!puppet && !rare && LotusProps.SaintPond(this, out Vector3 pc, out float pr))
                    {
                        Vector3 rel = Pos - pc; rel.y = 0;
                        if (rel.magnitude < pr + 0.8f)
                        {
                            // At the exact pond centre there is no outward direction, so netId & 7
                            // picks one of eight 45-degree headings. netId 3 gives 135 degrees.
                            Vector3 dir = rel.sqrMagnitude > 0.01f ? rel.normalized
                                : Quaternion.Euler(0f, (netId & 7) * 45f, 0f) * Vector3.forward;
                            Vector3 spot = pc + dir * (pr + 1.3f);
                            if (Nav.SafeOn) spot = Nav.ClampTeleport(pc, spot, navSize, false);
                            transform.position = World.Resolve(World.NearestWalkable(spot, 60), radius);
                            home = Pos;
                        }
                    }
                    // Outside night, a free mandragore starts buried straight away.
                    if (!puppet && !LtNight && !ltBuried && !busy) LtBuryNow(0f);
                    return;
                }
                case EnemyKind.TopiaryStag:
                    ElyRule.SetWeakness(this, Element.Fire, TallyWalk);
                    return;
            }
        }

        /// <summary>
        /// Called with the new day or night flag. It zeroes the rig's animation channels, keeps a
        /// husk out only at night, and resets the paper cycle to a third of its period. Puppets and
        /// spawning puppets stop after the aggro, leash and husk updates, so plates, timers,
        /// dormancy and the kit are only reset on full instances.
        /// </summary>
        private void LotusOnFace(bool night)
        {
            if (ltRig != null)
            {
                ltRig.bloom = 0f; ltRig.scream = 0f; ltRig.dig = 0f; ltRig.flee = 0f;
                ltRig.sting = 0f; ltRig.dive = 0f; ltRig.bound = 0f; ltRig.snip = 0f;
                ltRig.card = 0; ltRig.perch = 0f;
                if (!night) ltRig.huskOut = false;
            }
            ltShrieking = false;
            ltCycle = 0;
            ltCycleT = LtPaperCycle / 3f;
            ltTellDone = false;
            ltPerchOn = null;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    aggroR = night ? 15f : 7f;
                    if (ltPondR > 0f) leashR = ltPondR + (night ? 18f : 9f);
                    break;
                case EnemyKind.Vesperwing: aggroR = 16f; break;
                case EnemyKind.Mandragore: aggroR = night ? 14f : 3f; break;
                case EnemyKind.TopiaryStag: aggroR = 15f; break;
            }
            if (!night) LotusHusks.Release(this);
            if (puppet || spawningPuppet) return;
            ltPlates = 0;
            ltPlatePending = false;
            ltCoreUntil = 0f;
            ltFragileUntil = 0f;
            ltAlarmUntil = 0f;
            if (kind == EnemyKind.TopiaryStag) ElyRule.SetEdgeOn(this, false);
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    if (night) elyDormant = false;
                    else
                    {
                        // A saint turns dormant by day only if it was neither hurt nor fighting in
                        // the last 6 seconds and is within 1.5 units of home, since 2.25 is 1.5
                        // squared.
                        bool fought = Time.time - Mathf.Max(lastHurtTime, lastFightT) < 6f;
                        Vector3 off = Pos - home; off.y = 0;
                        elyDormant = !fought && off.sqrMagnitude < 2.25f;
                        if (elyDormant && st == S.Chase) st = S.Idle;
                    }
                    break;
                case EnemyKind.Mandragore:
                    if (night)
                    {
                        // At night a mandragore leaves its burrow. By day, if ElyTurn is busy, the
                        // bury is deferred through ltBuryDue, which LotusFlair picks up later.
                        if (burrowed && !ltUnder) LtUnbury(false);
                        elyDormant = false;
                        ltFleeing = false;
                    }
                    else if (ElyTurn.Busy(this)) ltBuryDue = true;
                    else if (!ltBuried && !ltUnder) LtBuryNow(0f);
                    break;
            }
            LotusKit();
        }

        /// <summary>
        /// Builds the dealt and taken multipliers from scratch on each call. For example, a night
        /// saint with a take of 1.05, 3 plates and an active fragile window gets taken 1.05 × 1.25
        /// = 1.3125 and dealt 1 − 0.12 = 0.88. It stores ltKitKey so that LotusFlair reapplies the
        /// kit only when the inputs change.
        /// </summary>
        private void LotusKit()
        {
            if (puppet || spawningPuppet || !IsLotusKind) return;
            float dealt = 1f, taken = 1f;
            bool night = LtNight;
            if (night)
            {
                float take = LotusNightTake(kind);
                if (take < 1f) dealt *= take; else taken *= take;
            }
            // Plates count only up to 6, so they reduce damage dealt by at most 24%.
            if (night && ltPlates > 0) dealt *= 1f - 0.04f * Mathf.Min(6, ltPlates);
            if (Time.time < ltFragileUntil) taken *= 1.25f;
            if (kind == EnemyKind.TopiaryStag && night && ltCycle == 2) taken *= LtPaperExposed;
            ltKitKey = LtKitKeyNow;
            ElyRule.SetKit(this, dealt, taken);
        }

        /// <summary>
        /// Bit 1 is night, 2 is fragile, 4 is the stag's exposed card, and the plate count sits
        /// from bit 3 upward. The fragile bit flips when its window expires, and the periodic key
        /// check catches that expiry.
        /// </summary>
        private int LtKitKeyNow => (LtNight ? 1 : 0) | (Time.time < ltFragileUntil ? 2 : 0)
            | (kind == EnemyKind.TopiaryStag && LtNight && ltCycle == 2 ? 4 : 0)
            | (ltPlates << 3);

        /// <summary>
        /// Packs per-kind state into an int. For a saint, bit 1 is the core window, 8 means any
        /// plates, and bits 4 to 6 hold the plate count up to 6. Four plates with the core open
        /// give 1 | 8 | 64 = 73.
        /// </summary>
        private int LotusStance()
        {
            int b = 0; float now = Time.time;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    if (now < ltCoreUntil) b |= 1;
                    if (ltPlates > 0) b |= 8;
                    b |= (Mathf.Min(6, ltPlates) & 7) << 4;
                    break;
                case EnemyKind.Vesperwing:
                    if (now < ltFragileUntil) b |= 2;
                    break;
                case EnemyKind.Mandragore:
                    if (ltUnder) b |= 1;
                    if (ltFleeing) b |= 2;
                    break;
                case EnemyKind.TopiaryStag:
                    if (ltCycle == 1) b |= 1;
                    if (ltCycle == 2) b |= 2;
                    break;
            }
            return b;
        }

        /// <summary>
        /// The reverse of LotusStance. Timed flags become 0.5-second windows from now, so they
        /// lapse unless newer bits renew them.
        /// </summary>
        private void LotusApplyStance(int bits)
        {
            ltStanceIn = bits;
            float now = Time.time;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    ltCoreUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    ltPlates = Mathf.Min(6, (bits >> 4) & 7);
                    break;
                case EnemyKind.Vesperwing:
                    ltFragileUntil = (bits & 2) != 0 ? now + 0.5f : 0f;
                    break;
                case EnemyKind.Mandragore:
                {
                    bool under = (bits & 1) != 0;
                    ltFleeing = (bits & 2) != 0;
                    // Burrow and Surface run only when the under flag actually changes, so
                    // repeated identical bits do nothing.
                    if (under && !ltUnder) { burrowed = false; Burrow(); ltUnder = true; }
                    else if (!under && ltUnder) { ltUnder = false; Surface(false, false); }
                    // A mandragore counts as buried only when it is not under, is dormant, and it
                    // is day.
                    ltBuried = !under && elyDormant && !LtNight;
                    if (ltBuried) burrowed = true; else if (!under) burrowed = false;
                    break;
                }
                case EnemyKind.TopiaryStag:
                    ltCycle = (bits & 1) != 0 ? 1 : (bits & 2) != 0 ? 2 : 0;
                    break;
            }
        }

        /// <summary>
        /// The per-frame update. It clears the elite or corrupted glow once, runs LtInit lazily,
        /// then refreshes the rig. Puppets stop after keeping burrow invulnerability and the mound
        /// wobble, while full instances go on to cooldowns, plate and dawn handling, and the
        /// throttled tick.
        /// </summary>
        private void LotusFlair(float dt)
        {
            if (ltRig == null) return;
            float now = Time.time;
            bool night = LtNight;
            if (!ltWashCleared)
            {
                ltWashCleared = true;
                if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
            }
            if (!ltInit) LtInit();
            ltRig.plates = night ? ltPlates : 0;
            ltRig.bloom = night && now < ltCoreUntil ? 1f : 0f;
            LtLook(dt, night);
            LtShowFx();
            if (puppet)
            {
                // Invulnerability is topped up to 0.15 every frame while burrowed, so it lasts
                // until 0.15 after the burrow ends.
                if (burrowed) invuln = Mathf.Max(invuln, 0.15f);
                if (ltUnder) MoundWobble();
                return;
            }
            ltCdA -= dt;
            ltCdB -= dt;
            if (burrowed) invuln = Mathf.Max(invuln, 0.15f);
            if (ltUnder) MoundWobble();
            // A shriek ends once its telegraph is gone.
            if (ltShrieking && tg == null)
            {
                ltShrieking = false;
                ltRig.scream = 0f;
            }
            // Only on the frame dawnstruck turns on do plates burst and reset, because ltWasDawn
            // records the previous value.
            if (elyDawnstruck && !ltWasDawn && ltPlates > 0)
            {
                Fx.Burst(Pos + Vector3.up * 1.8f, Art.Hex("5a5266"), 4 + 2 * ltPlates, 2.2f, 0.09f, 0.9f, -0.2f);
                ltPlates = 0;
                LotusKit();
            }
            ltWasDawn = elyDawnstruck;
            // LotusDamage only queues a plate. It is granted here, at night and below 6 plates,
            // and the kit is recomputed.
            if (ltPlatePending)
            {
                ltPlatePending = false;
                if (night && ltPlates < 6)
                {
                    ltPlates++;
                    LotusKit();
                    Fx.Burst(Pos + Vector3.up * 1.9f, Art.Hex("5a5266"), 3, 1.4f, 0.07f, 0.4f, 0.4f);
                }
            }
            if (kind == EnemyKind.TopiaryStag) StagCycle(dt, night);
            if (kind == EnemyKind.Vesperwing) VesperPerch(dt);
            // A bury deferred by LotusOnFace happens once the enemy and ElyTurn are free, and only
            // if it is still day and the mandragore is not already buried or under.
            if (ltBuryDue && !busy && !ElyTurn.Busy(this))
            {
                ltBuryDue = false;
                if (kind == EnemyKind.Mandragore && !LtNight && !ltBuried && !ltUnder)
                    StartCoroutine(MandReburrow());
            }
            ltTickT -= dt;
            if (ltTickT > 0f) return;
            // The interval of 0.25 to 0.28 seconds, set by netId & 3, spreads the ticks of
            // different instances across frames.
            ltTickT = 0.25f + (netId & 3) * 0.01f;
            if (LtKitKeyNow != ltKitKey) LotusKit();
            switch (kind)
            {
                case EnemyKind.LotusSaint: SaintTick(night); break;
                case EnemyKind.Mandragore: MandTick(night); break;
            }
        }

        /// <summary>
        /// By day a dormant saint turns its head toward a player within 8 units (64 is 8 squared).
        /// A mandragore's buried blend moves at 2.5 per second, so a full change takes 0.4 seconds.
        /// The hush check at the end is throttled like the main tick, with a 0.013 step.
        /// </summary>
        private void LtLook(float dt, bool night)
        {
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                {
                    Player pl = Player.I;
                    float yaw = 0f;
                    if (pl != null && !pl.ghost && elyDormant)
                    {
                        Vector3 to = pl.Pos - Pos; to.y = 0;
                        if (to.sqrMagnitude < 64f && to.sqrMagnitude > 0.01f)
                            yaw = Vector3.SignedAngle(transform.forward, to, Vector3.up);
                    }
                    ltRig.headYaw = yaw;
                    ltRig.inPond = LtInPondPoint(Pos) ? 1f : 0f;
                    break;
                }
                case EnemyKind.Mandragore:
                {
                    bool buried = puppet ? elyDormant && !night : ltBuried;
                    bool rising = ltRig.fromBuried && !night && ElyTurn.ShowU(this) < 0f
                                  && (puppet ? elyDormant : ElyTurn.HoldsAttacks(this));
                    if (!busy || puppet)
                        ltRig.buried = Mathf.MoveTowards(ltRig.buried, buried || rising ? 1f : 0f, dt * 2.5f);
                    ltRig.flee = ltFleeing ? 1f : 0f;
                    break;
                }
                case EnemyKind.TopiaryStag:
                    ltRig.card = night ? ltCycle : 0;
                    break;
            }
            ltHushT -= dt;
            if (ltHushT > 0f) return;
            ltHushT = 0.25f + (netId & 3) * 0.013f;
            bool hushed = false;
            if (night && !elyDawnstruck)
                hushed = puppet ? ElyLight.InLight(Pos, out _, out _) : ElyRule.Hushed(this);
            ltRig.SetHushed(hushed);
        }

        /// <summary>
        /// Returns true only the first time a given bit is claimed during the current show, since
        /// LtShowFx resets the mask when a show begins.
        /// </summary>
        private bool LtOnce(int bit)
        {
            if ((ltShowFx & bit) != 0) return false;
            ltShowFx |= bit;
            return true;
        }

        /// <summary>
        /// A negative ShowU means no show is running. Otherwise u is the show's progress, and each
        /// staged effect fires once as u passes its threshold, only on the turn to night. The saint
        /// uses bits 1, 2 and 4 for rings, 8, 16 and 32 for chimes, and 64 for the burst, so no two
        /// effects share a bit. Its third ring fires at 0.107 + 0.12 = 0.227.
        /// </summary>
        private void LtShowFx()
        {
            float u = ElyTurn.ShowU(this);
            if (u < 0f)
            {
                if (ltShowSeen)
                {
                    ltShowSeen = false;
                    if (ltRig != null) ltRig.fromBuried = false;
                }
                return;
            }
            bool toNight = ElyTurn.ShowToNight(this);
            if (!ltShowSeen)
            {
                ltShowSeen = true;
                ltShowFx = 0;
                if (kind == EnemyKind.Mandragore && ltRig != null)
                    ltRig.fromBuried = toNight && (ltRig.fromBuried || burrowed || ltRig.buried > 0.5f);
            }
            if (!toNight) return;
            Vector3 c = Pos;
            float sc = ltRig != null ? ltRig.ScaleOf : 1f;
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                    for (int i = 0; i < 3; i++)
                        if (u >= 0.107f + i * 0.06f && LtOnce(1 << i))
                            RingWave.Spawn(c + Vector3.up * 0.05f, Art.Hex("c8e8f0"), (1.4f + i * 0.9f) * sc, 0.6f, 0.16f, 0.4f);
                    for (int i = 0; i < 3; i++)
                        if (u >= 0.286f + i * 0.093f && LtOnce(8 << i))
                        {
                            Snd("chime", 0.1f, 0.02f);
                            Fx.Glow(c + Vector3.up * 3f * sc + transform.right * (i - 1) * 0.08f,
                                Art.Hex("ffd27a"), 1, 0.03f, 0.1f, 0.05f, 0.3f);
                        }
                    if (u >= 0.75f && LtOnce(64))
                        Fx.Burst(c + Vector3.up * 2f * sc, Art.Hex("a8d8e8"), 8, 2.2f, 0.07f, 0.6f, -0.5f);
                    break;
                case EnemyKind.Vesperwing:
                    if (u >= 0.155f && LtOnce(1))
                        Fx.Glow(c + Vector3.up * EmergeDur * sc, Art.Hex("fff4d6"), 3, 0.25f, 0.3f, 0.07f, 0.4f);
                    if (u >= 0.3f && LtOnce(2) && !elyUnturned && ltRig != null && LotusHusks.Take(this, ltRig) != null)
                        ltRig.huskOut = true;
                    if (u >= 0.62f && LtOnce(4))
                        Fx.Glow(c + Vector3.up * 0.7f * sc, Art.Hex("e8d8ff"), 2, 0.7f, 0.3f, 0.1f, 0.5f);
                    break;
                case EnemyKind.Mandragore:
                    if (ltRig != null && ltRig.fromBuried && u >= 0.02f && LtOnce(1))
                        Fx.Dust(c, 8, 1.6f, Game.CurrentMapDust);
                    if (u >= 0.3f && LtOnce(2))
                        Fx.Burst(c + Vector3.up * 0.45f * sc, Art.Hex("f2ead8"), 2, 1.4f, 0.08f, 0.6f, 0.3f);
                    if (u >= 0.5f && LtOnce(4))
                    {
                        RingWave.Spawn(c + Vector3.up * 0.06f, Art.Hex("fff4d6"), 2.6f, 0.32f, 0.12f, 0.4f);
                        if (ElyTurnFx.StingAllowed(c)) Snd("roar", 0.12f, 0.08f);
                    }
                    break;
                case EnemyKind.TopiaryStag:
                    for (int i = 0; i < 5; i++)
                        if (u >= 0.125f + i * 0.09f && LtOnce(1 << i))
                            Fx.Burst(c + Vector3.up * (TallyWalk + 0.1f * i) * sc + transform.forward * (0.6f - 0.3f * i),
                                Art.Hex("fbf6ea"), i == 4 ? 4 : 2, 2f, 0.12f, 0.7f, 0.5f);
                    if (u >= 0.71f && LtOnce(32)) Snd("dash", 0.18f, 0.08f);
                    break;
            }
        }

        /// <summary>
        /// Hands the chase to the kind's own routine, with desired direction and speed multiplier
        /// passed by reference. Other kinds use the placeholder chase.
        /// </summary>
        private void LotusChase(Player t, Vector3 to, float dist,
            float dt, ref Vector3 desired, ref float spdMul)
        {
            switch (kind)
            {
                case EnemyKind.LotusSaint: SaintChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Vesperwing: VesperChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Mandragore: MandChase(t, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.TopiaryStag: StagChase(t, to, dist, dt, ref desired, ref spdMul); break;
                default: ElyPlaceholderChase(t, to, dist, dt, ref desired, ref spdMul); break;
            }
        }

        /// <summary>
        /// Adjusts the hit in place. Sources that are ghosts do not count as the player. A saint
        /// standing in its pond takes no knockback. By day a player hit wakes a dormant saint. At
        /// night damage over time is ignored; other hits either shatter the plates during the core
        /// window or queue a new plate.
        /// </summary>
        private void LotusDamage(ref Hit h)
        {
            bool byPlayer = h.source != null && h.source.team == Team.Player && !Ghosts.Is(h.source);
            switch (kind)
            {
                case EnemyKind.LotusSaint:
                {
                    if (LtInPondPoint(Pos)) h.knock = 0f;
                    if (!LtNight)
                    {
                        if (elyDormant && byPlayer) LtSaintWake();
                        return;
                    }
                    if (h.isDot) return;
                    if (Time.time < ltCoreUntil)
                    {
                        int plates = ltPlates;
                        ltCoreUntil = 0f;
                        if (plates <= 0) return;
                        ltPlates = 0;
                        ltPlatePending = false;
                        LotusKit();
                        // The bonus is 2% of max HP per plate, divided by damageTakenMul and
                        // multiplied by 1 + armor/120. With max HP 2400, 3 plates, a multiplier of
                        // 1 and no armor, the bonus is 144.
                        float bonus = maxHp * 0.02f * plates;
                        h.amount += bonus / Mathf.Max(0.05f, damageTakenMul) * (1f + Mathf.Max(0f, armor) / 120f);
                        Vector3 at = Pos + Vector3.up * 1.9f;
                        Fx.Burst(at, Art.Hex("5a5266"), 6 + 2 * plates, 4f, 0.1f, 0.6f, 0.5f);
                        Fx.Glow(at, Art.Hex("ffd27a"), 5, 0.4f, TallyWalk, 0.08f, 0.6f);
                        ImpactFlash.Spawn(at, Art.Hex("ffd27a"), 1.1f, 0.12f, false);
                        Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHATTERED", Art.Hex("ffd27a"), 0.8f);
                        Snd("parry", 0.45f, 0.08f);
                        return;
                    }
                    // Plates build at most once every 0.3 seconds, and only up to 6.
                    if (ltPlates >= 6 || Time.time < ltPlateNext) return;
                    ltPlatePending = true;
                    ltPlateNext = Time.time + 0.3f;
                    return;
                }
                case EnemyKind.Mandragore:
                    // A shriek is interrupted only by a direct hit with knock of 3 or more. That
                    // cancels the telegraph, staggers the mandragore for at least 0.5, puts it in
                    // Recover and raises atkCd to at least 0.8.
                    if (ltShrieking && h.knock >= 3f && !h.isDot)
                    {
                        if (tg != null) Destroy(tg.gameObject);
                        tg = null;
                        ltShrieking = false;
                        if (ltRig != null) ltRig.scream = 0f;
                        staggerT = Mathf.Max(staggerT, 0.5f);
                        st = S.Recover;
                        t = 0f;
                        atkCd = Mathf.Max(atkCd, 0.8f);
                        Fx.Burst(Pos + Vector3.up * 0.9f, Art.Hex("fff4d6"), 6, 2.4f, 0.07f, 0.4f, 0.4f);
                    }
                    break;
            }
        }

        private bool LotusDieEarly() => false;
    }
}
