/*
 * Runs the visuals, movement and attacks of the Beyond enemy kinds. BeyondVisual builds the rig.
 * Each frame BeyondChase either starts an attack or steers through its desired and spdMul ref
 * arguments, using Approach for melee kinds and Kite for ranged ones. Ely, Lode, Amber and Rift
 * kinds are routed to their own handlers before the per-kind switch. Attacks start only after
 * BeyondToken grants a token, and BeyondToken shares atkCd, tokenWaitUntil and the strafe fields
 * with Approach. Most attacks call BeginAttack to lock a direction, then place a telegraph whose
 * callback deals the damage and sets the state to Recover.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Jalsafen {
    /// <summary>Enemy: visuals, chase logic and attacks of the Beyond enemy kinds.</summary>
    public partial class Enemy : Unit {
        #region Enemy - Beyond attacks

        ///<summary>Drops a ring of glass panes round the player with a two-pane gap, then lobs molten bulbs inside it.</summary>
        IEnumerator GlassCage(Player target) {
            Hud.Float(Pos + Vector3.up * (height + 0.8f), "GLASS CAGE", Art.Hex("9ad8ff"), 1.1f);
            Snd("ice", 0.8f);
            Vector3 c = target.Pos; c.y = 0;
            // The gap index and the slot after it, wrapping modulo 10, get no pane. With gap = 9,
            // slots 9 and 0 stay open, so the opening can straddle the wrap.
            int gap = Random.Range(0, 10);
            for (int i = 0; i < 10; i++) {
                if (i == gap || i == (gap + 1) % 10) continue;
                // Ten slots 36 degrees apart on a 5-unit circle round the player's ground
                // position. The half-slot offset puts slot 0 at 18 degrees rather than on the x
                // axis.
                float ang = (i + 0.5f) * Mathf.PI * 2f / 10f;
                Vector3 p = c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 5f;
                // Slots that are unwalkable, obstructed or in a safe zone are dropped. The second
                // pass runs the same test again when panes spawn, so a marked slot can still stay
                // empty.
                if (!World.Walkable(p) || World.Blocked(p, 0.3f) || World.InSafeZone(p)) continue;
                Vector3 side = Vector3.Cross(Vector3.up, (p - c).normalized);
                // The marker starts 1.5 units back along the tangent and runs 3 units, so it is
                // centred on the slot.
                Telegraph.Rect(p - side * 1.5f, side, 3f, 0.6f, 0.7f, new Color(.75f, .9f, 1, TgColor.a), null, this);
            }
            yield return new WaitForSeconds(0.7f);
            // Stops before any pane spawns if the enemy died during the 0.7 s warning.
            if (dead) yield break;
            for (int i = 0; i < 10; i++) {
                if (i == gap || i == (gap + 1) % 10) continue;
                float ang = (i + 0.5f) * Mathf.PI * 2f / 10f;
                Vector3 p = c + new Vector3(Mathf.Cos(ang), 0, Mathf.Sin(ang)) * 5f;
                if (!World.Walkable(p) || World.Blocked(p, 0.3f) || World.InSafeZone(p)) continue;
                // Each pane is turned to face the cage centre.
                GlassPane.Spawn(p, (p - c).normalized, this).transform.rotation = Quaternion.LookRotation((c - p).normalized);
            }
            Snd("ice", 0.9f);
            yield return new WaitForSeconds(0.9f);
            // Three bulbs land 0.35 s apart at random points within 2.6 units of the centre on
            // each axis. The loop stops if the enemy dies, but telegraphs already placed keep
            // their callbacks.
            for (int k = 0; k < 3 && !dead; k++) {
                Vector3 at = c + new Vector3(Random.Range(-1f, 1f), 0, Random.Range(-1f, 1f)) * 2.6f;
                StartCoroutine(LobBulb(at, 1f));
                Telegraph.Circle(at, 2f, 1f, TgColor, () => {
                    ImpactFlash.Spawn(at + Vector3.up * 0.6f, Art.Hex("ffb070"), 1.5f, 0.12f, true);
                    Fx.Fire(at + Vector3.up * 0.4f, 10, 0.9f, 1.6f, 0.2f);
                    // The blast deals 0.9 × dmg in a radius of 2. The shard field that follows
                    // uses 0.14 × dmg.
                    Combat.Circle(at, 2f, Team.Enemy, u => DealDamage(u, dmg * 0.9f, u.Pos - at, 3f, 0));
                    GlassShards.Spawn(at, 1.8f, 4f, dmg * 0.14f, this);
                    Snd("ice", 0.5f);
                }, this).cancelOnStun = false;
                yield return new WaitForSeconds(0.35f);
            }
        }

        ///<summary>Builds the rig for a Beyond kind; false when this enemy is not one of them.</summary>
        bool BeyondVisual(float scale) {
            if (!Beyond) return false;
            // Sub-kinds with their own rig builders are handled first, so the switch below only
            // sees the remaining kinds.
            if (IsEly) return ElyVisual(scale);
            if (IsLode) return LodeVisual(scale);
            if (IsAmber) return AmberVisual(scale);
            if (IsRift) return RiftVisual(scale);
            switch (kind) {
                case EnemyKind.Pathwalker:
                    if (rareId == RareId.Narcissa) crig = PathwalkerRig.Build(visual, Art.Hex("fbe4ec"), Art.Hex("8a4a9a"), Art.Hex("ff9ac8"), scale);
                    else crig = PathwalkerRig.Build(visual, corrupted ? Art.Hex("c8a8e8") : Art.Hex("f2ecf0"), Art.Hex("d8a8bc"), Art.Hex("9cc7e8"), scale);
                    break;
                case EnemyKind.MimicSage:
                    crig = MimicSageRig.Build(visual, Art.Hex("c8b8e4"), Art.Hex("f2e4c0"), Art.Hex("b89aff"), scale);
                    break;
                case EnemyKind.Mirrorshell:
                    crig = MirrorshellRig.Build(visual, Art.Hex("cac2d4"), Art.Hex("e6ecf6"), scale);
                    break;
                case EnemyKind.Glasswright:
                    if (rareId == RareId.Vitrea) crig = GlasswrightRig.Build(visual, Art.Hex("e8eef8"), Art.Hex("9ad8ff"), scale);
                    else crig = GlasswrightRig.Build(visual, Art.Hex("8a5a3a"), Art.Hex("ff9a70"), scale);
                    break;
                case EnemyKind.PrismArcher:
                    crig = PrismArcherRig.Build(visual, Art.Hex("bcd4f8"), Art.Hex("fff0c8"), scale);
                    break;
                case EnemyKind.BoundTwin:
                    // twinDark is true when the counter's value before the increment is odd.
                    twinDark = twinCounter++ % 2 == 1;
                    crig = TwinRig.Build(visual, twinDark, scale);
                    break;
                case EnemyKind.PrismSentinel:
                    crig = PrismSentinelRig.Build(visual, Art.Hex("e4dcff"), Art.Hex("c49aff"), scale);
                    break;
                case EnemyKind.Glintmagpie:
                    crig = MagpieRig.Build(visual, scale);
                    break;
                // Non-Beyond kinds return false so the caller can build some other rig.
                default:
                    return false;
            }
            return true;
        }

        ///<summary>Takes an attack token if one is free; otherwise waits a while and strafes before trying again.</summary>
        bool BeyondToken() {
            // A free token is taken at once and the caller may start its attack.
            if (AttackTokens.Free(this)) { AttackTokens.Take(this); return true; }
            float wait = Random.Range(1.2f, 2.2f);
            // Both atkCd and tokenWaitUntil are set to the same 1.2–2.2 s delay. Approach reads
            // tokenWaitUntil to hold a wider, slower orbit until that time passes.
            atkCd = wait; tokenWaitUntil = Time.time + wait;
            // A new strafe side is rolled only if the previous swap timer has run out. The timer
            // is then set to outlast the wait by 0.5 s, so the side holds through the retry.
            if (strafeSwapT <= 0) strafeDir = Random.value < 0.5f ? 1f : -1f;
            strafeSwapT = wait + 0.5f;
            return false;
        }

        ///<summary>Wide cone telegraph, then a crescent slash across it.</summary>
        void Crescent(Player target) {
            // BeginAttack must run first, because the origin and direction captured next come from
            // it. Keeping them in locals means the hit lands where the telegraph showed, even if
            // the enemy moves.
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            tg = Telegraph.Cone(o, d, 3.9f, 140f, 0.62f, TgColor, () => {
                SlashFx.Spawn(o, d, 3.6f, 150f, Art.Hex("e8f4ff"), 1.0f, 0.16f, 1.1f, 0);
                Combat.Cone(o, d, 3.9f, 140f, Team.Enemy, u => DealDamage(u, dmg, u.Pos - o, 4f, 0));
                // Recovery starts only when the cone fires, not when it is placed.
                Snd("slash", 0.6f); st = S.Recover; t = 0;
            }, this);
        }

        /// <summary>
        /// Records when it last fought, resets the tell flag, enters Windup and snaps to face the
        /// flattened direction. Attack methods read lockDir after this call.
        /// </summary>
        void BeginAttack(Vector3 dir) { lastFightT = Time.time; tellShown = false; st = S.Windup; t = 0; lockDir = Flat(dir); transform.rotation = Quaternion.LookRotation(lockDir); }

        ///<summary>Combat spacing: far off, path in on a flank angle; close in while on cooldown, strafe round the ring.</summary>
        Vector3 Approach(Vector3 to, float dist, float reach, float dt, ref float spdMul) {
            // Orbits only while the cooldown is meaningfully running and the enemy is already near
            // reach (within 2.5) or the nav check holds it. Otherwise it paths in.
            if (atkCd > 0.3f && (dist < reach + 2.5f || NavHolds(dist))) {
                strafeSwapT -= dt; if (strafeSwapT <= 0) { strafeSwapT = Random.Range(1.2f, 2.8f); strafeDir = Random.value < 0.5f ? 1f : -1f; }
                bool wait = Time.time < tokenWaitUntil;
                // While waiting for a token it holds 1.8 beyond reach instead of 0.6, and it moves
                // slower.
                float hold = reach + (wait ? 1.8f : 0.6f);
                Vector3 sideS = Vector3.Cross(Vector3.up, to.normalized) * strafeDir;
                spdMul = wait ? 0.4f : 0.55f;
                // The radial term pushes in or out toward the hold distance, capped at ±1. With
                // reach 2 while waiting, hold is 3.8: at dist 5 this gives (5 − 3.8) × 0.8 = 0.96
                // inward, and at dist 3 it gives −0.64 outward.
                Vector3 desiredS = sideS * (wait ? .7f : 1f) + to.normalized * Mathf.Clamp((dist - hold) * .8f, -1f, 1f);
                RingDesired(Target, to, dist, wait, ref desiredS, ref spdMul);
                return desiredS;
            }
            // NaN marks an unset angle, so each enemy picks one flank angle within ±65° and keeps
            // it.
            if (float.IsNaN(flankAngle)) flankAngle = Random.Range(-65f, 65f);
            // The flank bend fades as it closes in: k is 0 at reach + 1 and 1 at reach + 8. With
            // reach 2 and dist 6.5, k = 0.5, so it turns half the flank angle.
            float k = Mathf.Clamp01((dist - reach - 1f) / 7f);
            return Quaternion.Euler(0, flankAngle * k, 0) * to;
        }
        /// <summary>Deals damage in the given element: swaps the element around the call instead of adding an override arg (far too many call sites for that).</summary>
        void DealEl(Unit u, float amount, Vector3 dir, float knock, Element el, float stun = 0) {
            // Anything that reads def.element while DealDamage runs sees el; the saved value is
            // put back afterwards.
            Element save = def.element; def.element = el; DealDamage(u, amount, dir, knock, stun); def.element = save;
        }

        ///<summary>Ranged spacing: close in past far, back off inside near, strafe in between; a nav post overrides.</summary>
        Vector3 Kite(Vector3 to, float dist, float near, float far, float dt, ref float spdMul) {
            // Dodging is tried every frame, whatever branch moves the enemy.
            TryDodge(dt); repathT -= dt;
            // Every 0.8–1.6 s a new strafe side is rolled, perpendicular to the target direction
            // at that moment.
            if (repathT <= 0) { repathT = Random.Range(.8f, 1.6f); strafe = (Random.value < .5f ? 1f : -1f) * Vector3.Cross(Vector3.up, to.normalized); }
            spdMul = dist < near ? .9f : .75f;
            // A nav post position, when one is offered, wins over every spacing rule below and
            // scales the speed again.
            if (NavPostDesired(Target, dist, near, far, out Vector3 nd)) { spdMul *= navPostMul; return nd; }
            if (dist > far) return to;
            // Inside near it backs straight away while drifting half a strafe sideways. Between
            // near and far it only strafes.
            if (dist < near) return -to.normalized + strafe * .5f;
            return strafe;
        }
        #endregion
        /// <summary>
        /// The glow count is half the burst count, using integer division: n = 14 gives 7, and n =
        /// 6 gives 3.
        /// </summary>
        static void ShardBurst(Vector3 at, int n) { Fx.Burst(at + Vector3.up * 1.2f, Art.Hex("e8f4ff"), n, 6f, 0.11f, 0.5f, 0.8f); Fx.Glow(at + Vector3.up * 1.2f, Art.Hex("bcd8f4"), n / 2, 0.6f, 1.4f, 0.1f, 0.6f); }

        ///<summary>True while a busy move owns the frame; the gait is held at 0 meanwhile.</summary>
        bool BeyondHold(float dt) {
            if (IsEly) return ElyHold(dt);
            if (IsLode) return LodeHold(dt);
            if (IsRift) return RiftHold(dt);
            // Kinds without their own hold, Amber included, hold only while busy, and the gait is
            // set to 0 then.
            if (!busy) return false; SetAnim(0); return true;
        }
        /// <summary>
        /// Picks this frame's action per Beyond kind: start an attack when atkCd is ready, a
        /// trigger holds and BeyondToken grants a token, otherwise write a steering vector into
        /// desired.
        /// </summary>
        void BeyondChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            if (IsEly) { ElyChase(target, to, dist, dt, ref desired, ref spdMul); return; }
            if (IsLode) { LodeChase(target, to, dist, dt, ref desired, ref spdMul); return; }
            if (IsAmber) { AmberChase(target, to, dist, dt, ref desired, ref spdMul); return; }
            if (IsRift) { RiftChase(target, to, dist, dt, ref desired, ref spdMul); return; }
            // Melee reach counts the target's radius.
            bool inRange = dist <= attackRange + target.radius;
            // The signature cooldown ticks for every kind here; each signature move resets it.
            sigCd -= dt;
            switch (kind) {
                case EnemyKind.Pathwalker: {
                    // The mirror step needs a ready signature and a target between 3.2 and 11
                    // units. When it qualifies, it is chosen over the Crescent.
                    bool willStep = sigCd <= 0 && dist > 3.2f && dist < 11;
                    if (atkCd <= 0 && (willStep || inRange) && BeyondToken()) { if (willStep) MirrorStep(target); else Crescent(target); }
                    else { desired = Approach(to, dist, attackRange, dt, ref spdMul); spdMul *= .95f; }
                    break;
                }
                case EnemyKind.MimicSage: {
                    poseCd -= dt;
                    // During a pose it stands still and turns toward the target. The blend factor
                    // 1 − e^(−8·dt) makes the turn independent of frame rate.
                    if (poseT > 0) {
                        poseT -= dt; desired = Vector3.zero; spdMul = 0;
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Flat(to)), 1 - Mathf.Exp(-dt * 8));
                        // MirrorPose sets poseCd to 99 so the pose cannot restart mid-pose; the
                        // real 7–10 s cooldown is rolled when the pose ends.
                        if (poseT <= 0) poseCd = Random.Range(7f, 10f);
                        break;
                    }
                    // Poses only in response to damage taken in the last 2.5 s, with the target
                    // within 10 units.
                    if (poseCd <= 0 && dist < 10 && Time.time - lastHurtTime < 2.5f) { MirrorPose(); break; }
                    if (atkCd <= 0 && dist <= attackRange && BeyondToken()) EchoVolley(target);
                    else {
                        desired = Kite(to, dist, 6.5f, 10f, dt, ref spdMul);
                        Enemy ally = null; float best = 0;
                        foreach (var e in Active) {
                            // Candidate allies must be within 12 units, since 144 is 12 squared.
                            // Support units and anything idle (out of the fight) or returning are skipped.
                            if (e == this || e.dead || e.def.arch == Archetype.Support || e.st == S.Idle || e.st == S.Return || (e.Pos - Pos).sqrMagnitude > 144f) continue;
                            // Scores candidates by max HP minus 5 per unit of distance. best
                            // starts at 0, so only positive scores count: an ally with 40 max HP
                            // at 10 units scores −10 and is ignored.
                            float sc = e.maxHp - (e.Pos - Pos).magnitude * 5f; if (sc > best) { best = sc; ally = e; }
                        }
                        if (ally) {
                            // The goal point lies on the side of the chosen ally away from the
                            // target.
                            Vector3 mirror = ally.Pos + Flat(ally.Pos - target.Pos) * (ally.radius + radius + 1.5f);
                            if (Nav.SafeOn) mirror = Nav.ClampTeleport(ally.Pos, mirror, navSize);
                            Vector3 f = mirror - Pos; f.y = 0;
                            // Within 0.6 of that point it stops, instead of jittering around it.
                            if (f.magnitude > 0.6f) desired = f; else desired = Vector3.zero;
                        }
                    }
                    break;
                }
                case EnemyKind.Mirrorshell: {
                    bool spinIn = sigCd <= 0 && dist > 4 && dist < 15;
                    // The direct trigger adds 0.4 of slack beyond inRange. When the shell spin
                    // also qualifies, it takes priority over the Bite.
                    if ((atkCd <= 0 && (spinIn || inRange || dist <= attackRange + target.radius + .4f)) && BeyondToken()) { if (spinIn) ShellSpin(target); else Bite(target); }
                    else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    break;
                }
                case EnemyKind.Glasswright: {
                    bool wall = sigCd <= 0 && dist > 4.5f && dist < 13;
                    // The wall needs a ready signature and a target between 4.5 and 13 units, and
                    // it takes priority over the bulb.
                    if (atkCd <= 0 && (wall || dist <= attackRange) && BeyondToken()) { if (wall) GlassWall(target); else MoltenBulb(target); }
                    else desired = Kite(to, dist, 6, 9.5f, dt, ref spdMul);
                    break;
                }
                case EnemyKind.PrismArcher: {
                    // Only a target closer than 4.2 triggers the escape step, and this sets its
                    // cooldown itself before starting the coroutine.
                    if (sigCd <= 0 && dist < 4.2f) { sigCd = Random.Range(5f, 7f); StartCoroutine(RainbowStep(target)); break; }
                    // With nav on, it fires only if the line to the target is open.
                    if (atkCd <= 0 && dist <= attackRange && (!Nav.On || Nav.LineOpen(Pos, target.Pos, NavSize.S, !World.MaskBlocksShots, true)) && BeyondToken()) RefractionShot(target);
                    else desired = Kite(to, dist, 7.5f, 11f, dt, ref spdMul);
                    break;
                }
                case EnemyKind.BoundTwin: {
                    bool alive = twin && !twin.dead;
                    // Only the light twin runs the chord. It needs a living twin near the target
                    // that is not busy or winding up.
                    if (alive && !twinDark) {
                        chordCd -= dt;
                        if (chordCd <= 0 && atkCd <= .5f && dist < 9f && (twin.Pos - target.Pos).magnitude < 11f && !twin.busy && twin.st != S.Windup) {
                            chordCd = Random.Range(9f, RmWideAfter); StartCoroutine(SeveringChord(target)); break;
                        }
                    }
                    if (atkCd <= 0 && inRange && BeyondToken()) SpinSlash();
                    else if (alive) {
                        if (twinDark) {
                            // The dark twin seeks a point past the target on the side away from
                            // its twin, at the twin's distance clamped to 2.4–5, so the two twins
                            // bracket the target.
                            Vector3 p = target.Pos + Flat(target.Pos - twin.Pos) * Mathf.Clamp((twin.Pos - target.Pos).magnitude, 2.4f, 5f);
                            if (Nav.SafeOn) p = Nav.ClampTeleport(target.Pos, p, navSize);
                            Vector3 f = p - Pos; f.y = 0;
                            desired = f.magnitude > .5f ? f : Approach(to, dist, attackRange, dt, ref spdMul);
                            // This overwrites any speed Approach set: 1.1 when more than 4 units
                            // from the point, else 0.75.
                            spdMul = f.magnitude > 4f ? 1.1f : .75f;
                        } else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    } else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    // grieveT boosts speed by 1.35 on every branch of this kind.
                    if (grieveT > 0) spdMul *= 1.35f;
                    break;
                }
                case EnemyKind.PrismSentinel: {
                    if (exposedT > 0) exposedT -= dt;
                    // The wide beam move is blocked while exposedT is still counting down.
                    bool wide = sigCd <= 0 && dist < 12.5f && exposedT <= 0;
                    if (atkCd <= 0 && (wide || inRange) && BeyondToken()) { if (wide) StartCoroutine(PrismBeams(target)); else BladeSlam(target); }
                    else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    break;
                }
                case EnemyKind.Glintmagpie: {
                    if (fleeing) {
                        fleeT -= dt; magFly = 1;
                        // While fleeing it runs straight away and weaves sideways with a sine.
                        // Adding radius to the phase offsets the weave of different-sized birds.
                        desired = Flat(Pos - target.Pos) + Vector3.Cross(Vector3.up, Flat(Pos - target.Pos)) * Mathf.Sin(Time.time * 1.7f + radius) * .6f;
                        spdMul = 1.2f;
                        // It escapes when the flee timer ends or the target is more than 44 units
                        // away.
                        if (fleeT <= 0 || dist > 44) MagpieEscape();
                        break;
                    }
                    // magFly eases toward 1 beyond 7 units and toward 0 within them, at 2 per
                    // second, so a full change takes 0.5 s.
                    magFly = Mathf.MoveTowards(magFly, dist > 7 ? 1f : 0f, dt * 2f);
                    // Targets 2.6–9.5 units away trigger the swoop; closer ones in range get a
                    // peck.
                    bool perch = dist > 2.6f && dist < 9.5f;
                    if (atkCd <= 0 && (perch || inRange) && BeyondToken()) { if (perch) StartCoroutine(Swoop(target)); else Peck(target); }
                    else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    break;
                }
            }
        }
        #region Pathwalker
        void MirrorStep(Player target) {
            // The rare variant steps about twice as often.
            sigCd = rareId == RareId.Narcissa ? Random.Range(3.5f, 5f) : Random.Range(7f, 9.5f);
            Vector3 look = Flat(target.Pos - Pos);
            // The landing spot lies 3.4 past the target along the line from the enemy through the
            // target. It is then clamped by nav, snapped to the nearest walkable point and
            // resolved, with y set to 0.
            Vector3 back = target.Pos + look * 3.4f;
            if (Nav.SafeOn) back = Nav.ClampTeleport(target.Pos, back, navSize);
            var landP = World.Resolve(World.NearestWalkable(back, 60), radius); landP.y = 0;
            // The slash points from the landing spot back toward where the enemy stands now, so it
            // sweeps across the target.
            Vector3 outDir = Flat(Pos - landP);
            BeginAttack(look);
            // stepTo stores the landing spot for the callback.
            stepping = true; stepTo = landP; Color c = new Color(.75f, .9f, 1, TgColor.a);
            // TWO markers: where it comes OUT (the circle) and the slash line it fires back (the rect). Move off the line.
            Telegraph.Circle(landP, 1.1f, .95f, c, null, this);
            tg = Telegraph.Rect(landP, outDir, 7.5f, 1.8f, .95f, c, () => {
                ShardBurst(Pos, 14);
                // The teleport happens only when the rect fires, so the enemy stays at its start
                // point during the 0.95 s warning.
                transform.position = stepTo;
                transform.rotation = Quaternion.LookRotation(outDir);
                ShardBurst(stepTo, 10);
                ImpactFlash.Spawn(stepTo + Vector3.up * 1.4f, Art.Hex("dcecff"), 1.6f, 0.12f, true);
                SlashFx.Spawn(stepTo, outDir, 3.8f, 150f, Art.Hex("e8f4ff"), 1.0f, 0.2f, 1.2f, 0);
                Vector3 o = stepTo;
                // Deals 1.35 × dmg along the marked rect, pushing hit units along the slash
                // direction.
                Combat.Rect(o, outDir, 7.5f, 1.8f, Team.Enemy, u => DealDamage(u, dmg * 1.35f, outDir, 6f, 0));
                for (int i = 1; i <= 5; i++) Fx.Glow(o + outDir * (i * 1.4f) + Vector3.up * 0.3f, Art.Hex("e8f4ff"), 2, 0.3f, 0.6f, 0.09f, 0.5f);
                Snd("slash", 0.7f); Snd("teleport", 0.35f);
                // Clearing stepping and entering Recover happen together, once the step has
                // landed.
                stepping = false; st = S.Recover; t = 0;
            }, this);
            Snd("magic", 0.35f);
            Hud.Tip("pathwalker", "Pathwalker", "When it raises its hand-mirror it will step out BEHIND you and slash back along the marked line. Move off the line, not away from it.", "9cc7e8");
        }
        #endregion

        #region Mimic Sage
        void MirrorPose() {
            // The pose lasts 1.7 s.
            poseT = 1.7f; poseCd = 99f;
            Fx.Ring(Pos, Art.Hex("d8c8ff"), 0.6f, 22, 4.0f, true);
            ImpactFlash.Spawn(Pos + Vector3.up * 1.5f, Art.Hex("d8c8ff"), 1.4f, 0.12f, false);
            Hud.Float(Pos + Vector3.up * (height + 0.5f), "MIRROR POSE", Art.Hex("d8c8ff"), 0.9f);
            Snd("block", 0.5f); Snd("magic", 0.3f);
            Hud.Tip("mimicsage", "Mimic Sage", "When its mirrors lock into a wall, every blow you land is thrown back at you. Hold your attacks until they part.", "b89aff");
        }

        ///<summary>A fan of lane telegraphs (three for elite or rare) in the mimicked element. When the first one fires it
        /// releases that many bouncing bolts along the locked direction.</summary>
        void EchoVolley(Player target) {
            System.Action after = null;
            // Aims at the target's position 0.25 s ahead, based on its current velocity.
            BeginAttack(target.Pos + target.vel * 0.25f - Pos);
            Vector3 baseDir = lockDir;
            Element el = mimicEl;
            Color c = Elements.Color(el); Color marker = new Color(c.r, c.g, c.b, TgColor.a);
            // Each lane is turned by (i − (n − 1)/2) × 16°: one lane goes straight, and three go
            // at −16°, 0° and +16°.
            int n = elite || rare ? 3 : 1;
            for (int i = 0; i < n; i++) {
                Vector3 commit = Quaternion.Euler(0, (i - (n - 1) * .5f) * 16f, 0) * baseDir;
                // Only the first telegraph carries the callback, and it fires every bolt at once
                // with the same spread. It reads lockDir and not baseDir, 0.9 × dmg per bolt and 2
                // bounces each.
                var tgA = Telegraph.Rect(Pos, commit, RmWideAfter, .6f, .6f, marker, i == 0 ? after = () => { for (int j = 0; j < n; j++) FireMirrorBolt(Quaternion.Euler(0, (j - (n - 1) * .5f) * 16f, 0) * lockDir, el, dmg * .9f, 2); st = S.Recover; t = 0; } : null, this);
                // tg holds the first lane, which owns the callback.
                if (i == 0) tg = tgA;
            }
        }
        /// <summary>A little elemental bolt that ricochets up to <paramref name="bounces"/> times and deals its damage in <paramref name="el"/>.</summary>
        void FireMirrorBolt(Vector3 dir, Element el, float amount, int bounces, Vector3? from = null) {
            // Physical bolts get a pale fixed colour instead of an element colour.
            Color c = el == Element.Physical ? Art.Hex("e8f4ff") : Elements.Color(el);
            var go = new GameObject("mirrorBolt");
            // The prism mesh is built on first use and reused for later bolts.
            if (!mirrorBoltMesh) { var mb = new MeshBuilder(); mb.Prism(new Vector3(0, -.22f, 0), .1f, .10f, .44f, 3, 0); mirrorBoltMesh = mb.Build("mirrorBolt"); }
            Art.MeshObject("shard", mirrorBoltMesh, Art.Mat("ice", Color.Lerp(c, Color.white, .5f), new Color(c.r * 2.2f, c.g * 2.2f, c.b * 2.2f), 0.9f), go.transform, Vector3.zero).transform.localRotation = Quaternion.Euler(90, 0, 0);
            if (Player.I) Player.I.NeonTrail(go, c, 0.22f, 0.2f);
            // Spawns 0.7 units ahead along the direction, from from when given, else from this
            // enemy.
            var p = Projectile.Spawn(go, (from ?? Pos) + dir * .7f, dir, 15f, 20f, Team.Enemy, this);
            p.radius = .32f; p.color = c; p.maxBounces = bounces;
            // The projectile root sits at ground level, so lift the bolt to body height.
            go.transform.localPosition = Vector3.up * 1.1f;
            // Spins the visual child at 720° per second.
            p.onTick = b => { if (b.transform.childCount > 0) b.transform.GetChild(0).localRotation = Quaternion.Euler(0, 0, Time.time * 720); };
            // The if (this) check means no damage is dealt once the enemy object is destroyed.
            p.onHit = (u, b) => { if (this) DealEl(u, amount, b.vel, 3f, el); };
            // The burst is dropped back by 1.1 to cancel the raised height.
            p.onEnd = b => ShardBurst(b.transform.position - Vector3.up * 1.1f, 6);
            Snd("ice", 0.3f);
        }
        #endregion
        #region Mirrorshell Tortoise
        void Bite(Player target) {
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // The cone fires after 0.8 s for 1.15 × dmg with knockback 6.
            tg = Telegraph.Cone(o, d, 3.8f, 80f, 0.8f, TgColor, () => { ImpactFlash.Spawn(o + d * 2.2f + Vector3.up * .9f, Art.Hex("f4eee8"), 1.2f, 0.1f, false); Combat.Cone(o, d, 3.8f, 80f, Team.Enemy, u => DealDamage(u, dmg * 1.15f, u.Pos - o, 6f, 0)); Snd("heavy", 0.6f); st = S.Recover; t = 0; }, this);
        }

        ///<summary>Pulls into its shell and slides down the marked lane, caroming off walls; it ends the slide dizzy.</summary>
        void ShellSpin(Player target) {
            // shellWinding stays true only through the telegraph; the callback clears it before
            // the slide starts.
            sigCd = Random.Range(8f, 11f); BeginAttack(target.Pos - Pos); shellWinding = true;
            Vector3 d = lockDir;
            // The lane is the shell's width plus 0.4 and 13 units long.
            tg = Telegraph.Rect(Pos, d, 13f, radius * 2 + .4f, .95f, TgColor, () => { shellWinding = false; StartCoroutine(SpinSlide(d)); }, this);
            Snd("block", 0.4f);
            Hud.Tip("mirrorshell", "Mirrorshell Tortoise", "Its mirror shell sends shots back and shrugs off blows - only its head is soft. When it pulls in, it caroms off walls: get out of the lane.", "e6ecf6");
        }

        IEnumerator SpinSlide(Vector3 dir) {
            // busy makes BeyondHold report the frame as owned while the slide runs.
            busy = true; st = S.Chase;
            float time = 0, dur = 1.7f, hitCd = 0, speed; int bounces = 0;
            Snd("dash", 0.6f);
            // The slide ends on timeout, death or stun.
            while (time < dur && !dead && !Stunned) {
                float dt = Time.deltaTime; time += dt; hitCd -= dt;
                // Speed falls linearly from 17 to 6 over the 1.7 s.
                speed = Mathf.Lerp(17f, 6f, time / dur);
                Vector3 step = Pos + dir * speed * dt;
                // The next step is tested before moving. On a wall it reflects off the sampled
                // normal, and the step is recomputed along the new direction.
                if (SpinWall(step)) {
                    Vector3 norm = WallNormal(Pos, dir);
                    dir = Flat(Vector3.Reflect(dir, norm));
                    bounces++; ImpactFlash.Spawn(Pos + Vector3.up * 0.8f - norm * radius, Art.Hex("e8f4ff"), 1.4f, 0.1f, true);
                    Fx.Burst(Pos + Vector3.up * 0.6f - norm * radius, Art.Hex("f8f4f6"), 12, 6f, 0.1f, 0.4f, 0.6f);
                    Snd("block", 0.6f);
                    // The camera shakes only for a player within 14 units, since 196 is 14
                    // squared.
                    if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 196f) PixelCamera.Shake(0.15f);
                    // A fourth bounce ends the slide.
                    if (bounces > 3) break;
                    step = Pos + dir * speed * dt;
                }
                transform.position = World.Resolve(step, radius);
                transform.rotation = Quaternion.LookRotation(dir);
                if (hitCd <= 0) {
                    Vector3 o = Pos, dd = dir;
                    // Each hit pushes units away from the shell and along the slide, with
                    // knockback 11.
                    int n = Combat.Circle(o, radius + .25f, Team.Enemy, u => DealDamage(u, dmg * 1.2f, (u.Pos - o).normalized + dd, 11f, .25f));
                    // After any hit, contact is skipped for 0.5 s so the same units are not hit
                    // every frame.
                    if (n > 0) { hitCd = .5f; Snd("heavy", 0.7f); }
                }
                if (Time.frameCount % 2 == 0) {
                    Fx.Glow(Pos + Vector3.up * 0.9f + Random.insideUnitSphere * radius, Color.white, 1, 0.1f, 0.2f, 0.08f, 0.35f);
                    Fx.Dust(Pos, 1, 2f, Game.CurrentMapDust);
                }
                yield return null;
            }
            busy = false;
            // Ends dizzy for at least 1.3 s of stagger, unless it died.
            if (!dead) { staggerT = Mathf.Max(staggerT, 1.3f); Hud.Float(Pos + Vector3.up * (height + .4f), "DIZZY!", Art.Hex("ffe08a"), .8f); st = S.Recover; t = 0; }
        }
        /// <summary>
        /// A spot counts as wall if it is obstructed within 0.6 of the radius or is unwalkable.
        /// </summary>
        bool SpinWall(Vector3 p) => World.Blocked(p, radius * 0.6f) || !World.Walkable(p);

        /// <summary>Outward normal of nearby walls, sampled around the shell: sum the blocked directions, answer the opposite.</summary>
        Vector3 WallNormal(Vector3 at, Vector3 dir) {
            Vector3 blocked = Vector3.zero;
            // Twelve probes, 30° apart, each radius + 0.6 out. For a wall along +x, the probes at
            // 60°, 90° and 120° hit, their sum points to +x, and the answer is −x.
            for (int i = 0; i < 12; i++) {
                Vector3 away = Quaternion.Euler(0, i * 30f, 0) * Vector3.forward;
                if (SpinWall(at + away * (radius + 0.6f))) blocked += away;
            }
            if (blocked.sqrMagnitude <= 0.01f) return -dir;   // no clear wall direction: bounce straight back
            return -blocked.normalized;
        }
        #endregion
    }
}
