/*
 * Runs the wandering Elysium roamers: each frame RoamersFlair updates the rig's look, resolves the
 * body's route once, counts down the kit cooldowns and hands off to RmWalk. RmWalk moves a route
 * parameter, rmS, along the route, either back and forth or in step with a clock, and steers the
 * body toward the point it gives. When a body stands in the path, RmBodyAhead records it as the
 * blocker, RmBlocked plans a side lane and asks it to yield, and a long block ends in RmSnap.
 * While fighting or returning, the chase overrides take over; on a route without a clock, rmS is
 * reset to -1 so the walk projects back onto the route once things are calm.
 */
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        // ---- wandering roamers (Elysium) -------------------------------
        // A body on its walking route, ticking its kit; on a fight the walk stops,
        // the chase takes over, and the walk resumes once things go quiet.

        void RoamersFlair(float dt) { // a wandering body's look this frame
            // Without a rig the whole tick is skipped, cooldowns and walking included.
            if (!rmRig) return;
            float now = Time.time;
            // Time.time is never negative, so stale can only be true before this method first
            // stamps rmFlairAt; RmWalk receives it as fresh.
            bool stale = rmFlairAt < -50f; rmFlairAt = now;
            // The latch makes the glow reset happen at most once per body.
            if (!rmWashCleared) { rmWashCleared = true;
                // the roamer's own flair owns the glow - clear it once
                if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black); }
            bool night = RmNight;
            if (kind == EnemyKind.Gnomon) {
                // its shadow follows the sun's bearing and height; none at night
                rmRig.shadowYaw = GnShadowYaw(out float l, out bool sun);
                rmRig.shadowLen = l; rmRig.shadowOn = !night && sun;
            } else { rmRig.paused = rmPaused; TlSearchlight(dt, night); TlGrace(dt, night); }
            // A puppetted body only gets its look updated; the route, cooldowns and kit wait until
            // release.
            if (puppet) { rmWasPuppet = true; return; }
            // a body released from puppetting re-places itself on its route
            if (rmWasPuppet) { rmWasPuppet = false; rmS = -1f; }
            // The route is looked up only once, and a null result stays in place, so RmWalk then
            // returns at once on every frame.
            if (!rmRouteSet) { rmRouteSet = true; rmRoute = RmRouteFor(this); }
            // The rig's attack pose is kept only through windup and recover.
            if (st != S.Windup && st != S.Recover) rmRig.ClearAttack();
            // The cooldowns keep falling below zero, and GnChase treats any value of zero or less
            // as ready.
            rmCdA -= dt; rmCdB -= dt; rmCdC -= dt; rmCdD -= dt;
            RmWalk(dt, stale);
            // kit ticks, staggered by netId
            rmTickT -= dt; if (rmTickT <= 0f) { rmTickT = 0.25f + (netId & 3) * 0.01f; RmKit(); }
        }

        // ---- chase override -------------------------------------------
        void RoamersChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // While held, the chase gets no direction and zero speed, whatever the kind.
            if (RmHeld) { desired = Vector3.zero; spdMul = 0f; return; } // held: no move
            if (kind == EnemyKind.Gnomon) GnChase(p, to, dist, dt, ref desired, ref spdMul);
            else TlChase(p, to, dist, dt, ref desired, ref spdMul);
        }

        // ---- damage override --------------------------------------------
        void RoamersDamage(ref Hit h) { if (!HeroHit(h.source)) h.knock = 0f; }

        // ---- death override ---------------------------------------------
        bool RoamersDieEarly() { // runs before corpse/award; return true to consume the death
            return false;
        }
        void RoamersDie(bool credit) { // runs after DropLoot/award — dust, fx, bounty
            // ctr is the body's mid-height point, where the bursts centre.
            bool night = RmNight; Vector3 ctr = Pos + Vector3.up * height * 0.5f;
            if (kind == EnemyKind.Gnomon) {
                // struck down it flashes a cross of light, then dust (and embers at night)
                ElyTurnFx.CrossOfLight(Pos + Vector3.up * 2.4f, 1f);
                Fx.Burst(ctr, night ? Art.Hex("3a3044") : Art.Hex("e8e0cc"), 12, 3.4f, 0.12f, 0.7f, 0.5f);
                if (night) Fx.Glow(Pos + Vector3.up * 2.3f, Art.Hex("ff8a2a"), 10, 1.3f, 0.9f, 0.08f, 0.8f);
                // reveal the body's crack
                var eb = GetComponent<ElyBody>();
                // The crack is revealed only when an ElyBody with a crack is attached.
                if (eb && eb.crack) eb.crack.gameObject.SetActive(true);
                Snd("thud", 0.45f, 0.08f);
                // This early return means a gnomon's death never ends a hero count and never pays
                // a bounty here.
                return;
            }
            // at night a roamer goes out in embers; by day in pale dust, its hat falling off
            if (night) {
                Fx.Glow(Pos + Vector3.up * 2.5f, Art.Hex("ff8a2a"), 12, 0.5f, 1.4f, 0.08f, 0.9f);
                Fx.Burst(ctr, Art.Hex("3a3044"), 10, 2.6f, 0.1f, 0.8f, 0.6f);
            } else {
                Fx.Burst(ctr, Art.Hex("f2ead8"), 8, 1.6f, 0.1f, TallyWalk, 0.3f);
                if (rmRig) rmRig.DropHat(8f);
            }
            var hero = Player.I;
            // The hero's count ends only when it is in state 3 and was started by this body; netId
            // 0 is excluded so an unassigned id cannot match.
            if (hero && hero.elyHeroState == 3 && hero.elyHeroBy == netId && netId != 0) TlEndCount(hero);
            // A bounty needs a credited kill, night at death per ElyRule, a living non-ghost local
            // hero and the Elysium map.
            if (credit && ElyRule.NightAtDeath(this) && hero && !hero.ghost && !hero.dead && World.Map == MapId.Elysium)
                ElyLoot.TallyBounty(Pos, level); // a night kill pays a bounty
        }

        // ---- ecology override -------------------------------------- (runs last in Update, before pips)
        void RoamersEco(float dt) {
        }

        // ---- Elysium walk ------------------------------------------------
        // the route a body walks: the gnomon takes route 0, other roamers the
        // nearer of routes 1 and 2; none if its home is far off the line
        static ElyRoamerRoute RmRouteFor(Enemy e) {
            // A null route leaves the body without a walk; see RmWalk's first line.
            if (World.Map != MapId.Elysium || QaElyToy.On || !e) return null;
            // Only horizontal distance matters, so the home's height is zeroed.
            Vector3 h = ElyTurn.HomeOf(e); h.y = 0f;
            int which;
            if (e.kind == EnemyKind.Gnomon) which = 0;
            else {
                Vector3[] homes = MapLayout.ElyRoamerHomes;
                // Squared distances give the same order as real ones; on a tie the body takes
                // route 1.
                which = RmFlat2(h, homes[1]) <= RmFlat2(h, homes[2]) ? 1 : 2;
            }
            // The route is fetched for this body's radius, so differently sized bodies may get
            // different paths.
            var route = ElyRoamerRoute.Get(which, e.radius);
            if (route == null) return null;
            float s = route.Project(h);
            // The home is projected onto the route, and the route is refused if its nearest point
            // lies more than 25 units away horizontally.
            return RmFlat(route.At(s), h) > 25f ? null : route;
        }
        /// <summary>
        /// Horizontal distance on the XZ plane; height is ignored.
        /// </summary>
        static float RmFlat(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
        /// <summary>
        /// Squared horizontal distance, for comparisons without a square root.
        /// </summary>
        static float RmFlat2(Vector3 a, Vector3 b) {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }
        /// <summary>
        /// True when the living, non-ghost local hero or any living remote player is within r
        /// horizontally of c.
        /// </summary>
        static bool RmHeroWithin(Vector3 c, float r) {
            float r2 = r * r;
            var hero = Player.I;
            if (hero && !hero.dead && !hero.ghost && RmFlat2(hero.Pos, c) < r2) return true;
            foreach (var kv in Net.Remotes) {
                var rp = kv.Value;
                if (rp && !rp.dead && RmFlat2(rp.Pos, c) < r2) return true;
            }
            return false;
        }

        /// <summary>
        /// fresh is RoamersFlair's stale flag; while it is set, nearby heroes are not checked, so a
        /// clock snap can still happen and is labelled "spawn".
        /// </summary>
        void RmWalk(float dt, bool fresh) {
            var route = rmRoute; if (route == null) return;
            // afterArmed holds only if RmCalm stamped the previous frame; resetting the stamp at
            // once means the shove undo uses each calm spot only once.
            bool afterArmed = rmAfterFrame == Time.frameCount - 1; rmAfterFrame = -10;
            bool fighting = st == S.Chase || st == S.Windup || st == S.Lunge || st == S.Recover;
            // A clocked route keeps its position through a fight; an unclocked one drops rmS so it
            // re-projects afterwards.
            bool clocked = route.clock;
            if (!clocked && (fighting || st == S.Return)) {
                rmS = -1f; rmPaused = false; rmBlockT = rmStallT = 0f; return;
            }
            // Any of these conditions holds the route point still and stops the body's own
            // stepping.
            bool held = ElyTurn.Busy(this) || elyDormant || busy || airborne || rolling || burrowed || Stunned
                || knockdownT > 0f || staggerT > 0f || st == S.Windup || st == S.Lunge || RmHeld;
            // The offset from last frame's route point is taken before any correction, and
            // worstOff later reports the larger of it and the current offset.
            float prevOff = rmS >= 0f ? RmFlat(Pos, route.At(rmS)) : 0f;
            // undo a small shove the body took since last frame's calm spot
            if (afterArmed && !fighting && !held && st == S.Idle) {
                Vector3 shove = Pos - rmAfter; shove.y = 0f;
                float sq = shove.sqrMagnitude;
                // Only shoves shorter than 3 units (squared length under 9) are walked back,
                // through World.Move so walls still apply.
                if (sq > 1e-06f && sq < 9f) transform.position = World.Move(Pos, -shove, radius, out _);
            }
            // home follows the body while the route is clocked or the body is idle.
            if (clocked || st == S.Idle) home = Pos;
            bool seen = !fresh && RmHeroWithin(Pos, RmSeen);
            float qa = RmQaMul;
            // Clocked routes walk at the tally pace, all others at the gnomon pace, both scaled by
            // the QA multiplier.
            float speed = (clocked ? TallyWalk : GnomonWalk) * qa;
            if (rmS < 0f) {
                rmS = route.Project(Pos);
                // The walking direction is whichever way along the route the body already faces.
                rmDir = Vector3.Dot(transform.forward, route.Dir(rmS)) >= 0f ? 1 : -1;
                rmBlockT = rmStallT = 0f; rmPaused = false;
            }
            float target = rmS; int clockDir = rmDir;
            if (clocked) {
                // The clock gives the route position to be at now and the direction of travel;
                // when that direction flips, RmQaEnd runs, except for the first reading.
                route.Clock(ElyClock.RealNow(), TallyWalk * qa, out target, out clockDir);
                if (clockDir != rmClockDir) { if (rmClockDir != 0) RmQaEnd(); rmClockDir = clockDir; }
            }
            Vector3 onLine = route.At(rmS); float off = RmFlat(Pos, onLine);
            // Drifting more than 6 units off the line makes the body re-project instead of walking
            // back to a distant point.
            if (off > 6f) { rmS = route.Project(Pos); onLine = route.At(rmS); off = RmFlat(Pos, onLine); }
            float worstOff = Mathf.Max(off, prevOff);
            float lag = target - rmS;
            // far behind the clock and unseen: jump to where the clock says
            if (clocked && !held && !fighting && Mathf.Abs(lag) > 4f && !seen) { RmSnap(target, fresh ? "spawn" : "clock"); return; }
            rmCap = speed;
            // The catch-up cap grows with lag: a lag of 3 gives 1.5 times the speed, never more
            // than 2 times qa.
            if (clocked && Mathf.Abs(lag) > 0.3f) rmCap = Mathf.Min(speed * (1f + Mathf.Abs(lag) / 6f), 2f * qa);
            rmWalkNow = held ? 0f : rmCap * SpeedMul;
            // A clocked body heads toward its target unless within 0.05, then follows the clock's
            // direction; an unclocked body keeps rmDir.
            int wd = clocked ? (Mathf.Abs(target - rmS) > 0.05f ? (target > rmS ? 1 : -1) : clockDir) : rmDir;
            // right is fwd turned a quarter turn clockwise in XZ: fwd (0,0,1) gives right (1,0,0).
            Vector3 fwd = route.Dir(rmS) * wd; Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            // hold the side-step while a body is still on the way back to the centreline
            rmSideT -= dt;
            // While a body still stands 1.5 units ahead on the route, the side-step is renewed in
            // 0.2 s slices so the walker does not cut back into it.
            if (rmSideT <= 0f && Mathf.Abs(rmSideOff) > 0.05f && !fighting && !held
                && RmBodyOnWay(route.At(Mathf.Clamp(rmS + wd * 1.5f, 0f, route.len)))) rmSideT = 0.2f;
            // The offset glides at 1.6 units per second toward the chosen lane, or back to 0 once
            // the step expires.
            rmSideOff = Mathf.MoveTowards(rmSideOff, rmSideT > 0f ? rmSide : 0f, 1.6f * dt);
            if (rmSideT <= 0f && rmSideOff == 0f) rmSide = 0f;
            // the route point only advances while the body keeps up with it
            float toGoal = RmFlat(Pos, onLine + right * rmSideOff);
            // The leash shrinks as the side offset grows, kept within 0.4 to 1.2; outside it rmS
            // waits, so a stuck body cannot fall far behind its route point.
            float leash = Mathf.Clamp(RmOffBudget - Mathf.Abs(rmSideOff), 0.4f, 1.2f);
            if (!held && toGoal < leash) {
                // MoveTowards stops exactly at the clock target without overshooting.
                if (clocked) rmS = Mathf.MoveTowards(rmS, target, rmWalkNow * dt);
                else {
                    rmS += rmDir * rmWalkNow * dt;
                    // An unclocked route is walked back and forth, turning at each end.
                    if (rmS >= route.len) { rmS = route.len; rmDir = -1; RmQaEnd(); }
                    else if (rmS <= 0f) { rmS = 0f; rmDir = 1; RmQaEnd(); }
                }
            }
            // The frame is rebuilt because rmS may have moved.
            fwd = route.Dir(rmS) * wd; right = new Vector3(fwd.z, 0f, -fwd.x);
            rmGoal = route.At(rmS) + right * rmSideOff;
            // When not free to walk, the goal is still refreshed but the body does not step.
            if (fighting || held || st == S.Return) { RmProgress(dt, true, worstOff); return; }
            // The generic wander target is pinned to the body and its timer held at 0.5 s or more
            // while the route steers.
            wanderTarget = Pos; wanderT = Mathf.Max(wanderT, 0.5f);
            Vector3 to = rmGoal - Pos; to.y = 0f;
            float dist = to.magnitude;
            // Within 0.03 of the goal the body counts as arrived: it clears any block and records
            // a calm spot.
            if (dist < 0.03f) { RmFree(dt); RmCalm(); RmProgress(dt, true, worstOff); return; }
            Vector3 dir = to / dist;
            // Stepping 1.15 times the route rate plus 0.1 lets the body catch up with the moving
            // goal; the turn factor below scales the step from 0.3 when facing away (dot -0.2 or
            // less) to 1 when facing it, so a dot of 0.25 gives 0.65.
            float step = Mathf.Min(dist, (rmWalkNow * 1.15f + 0.1f) * dt);
            // slow down while still turning towards the goal
            step *= Mathf.Lerp(0.3f, 1f, Mathf.Clamp01((Vector3.Dot(transform.forward, dir) + 0.2f) / 0.9f));
            // A body in reach stops the step; RmBlocked then handles lanes, yields and snaps.
            if (RmBodyAhead(dir, step + 0.5f)) { RmBlocked(dt, dir, wd, seen); RmCalm(); RmProgress(dt, false, worstOff); return; }
            RmFree(dt);
            Vector3 from = Pos;
            // World.Move reports hitWall when the step was cut by geometry.
            transform.position = World.Move(from, dir * step, radius, out bool hitWall);
            float moved = RmFlat(Pos, from);
            // Clocked bodies turn faster, 110 against 90 degrees per second.
            transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(dir), (clocked ? 110f : 90f) * dt);
            // A wall that lets through less than 30% of the step counts as stall time, which
            // decays again on free frames.
            if (hitWall && moved < step * 0.3f) {
                rmStallT += dt;
                // When seen, after 3 s the body re-projects; setting the timer to 1.5 spaces out
                // the next retry.
                if (rmStallT > 3f && seen) { rmS = route.Project(Pos); rmStallT = 1.5f; }
                // When unseen, after 8 s it jumps radius plus 5 units onward along its route.
                if (rmStallT > 8f && !seen) RmSnap(rmS + wd * (radius + 5f), "wall");
            } else rmStallT = Mathf.Max(0f, rmStallT - dt);
            RmCalm();
            RmProgress(dt, moved > 0.002f || step < 0.002f, worstOff);
        }
        /// <summary>
        /// Calm spots are recorded only while idle, so the next frame's shove undo never fights an
        /// active state.
        /// </summary>
        void RmCalm() {
            if (st == S.Idle) { rmAfter = Pos; rmAfterFrame = Time.frameCount; }
        }
        /// <summary>
        /// A block clears only after 0.5 s without interruption; one blocked frame in between
        /// resets that count in RmBlocked.
        /// </summary>
        void RmFree(float dt) {
            if (rmBlockT <= 0f) { rmPaused = false; return; }
            rmFreeT += dt;
            if (rmFreeT > 0.5f) { rmBlockT = 0f; rmPaused = false; rmFreeT = 0f; }
        }
        void RmBlocked(float dt, Vector3 dir, int wd, bool seen) {
            // At the start of a new block the lane timer is zeroed, so the first lane plan happens
            // on this frame.
            if (rmBlockT <= 0f) rmLaneTryT = 0f;
            rmBlockT += dt; rmFreeT = 0f; rmPaused = true;
            var route = rmRoute; float now = Time.time;
            // The blocker is asked to yield at most every 1.5 s.
            if (rmBlkMon && now >= rmYieldT) { rmYieldT = now + 1.5f; RmAskYield(rmBlkMon, route, wd); }
            rmLaneTryT -= dt;
            if (rmLaneTryT <= 0f) {
                rmLaneTryT = 0.5f;
                // blocked long by another body (not a hero): allow the wide lane
                bool wide = rmBlockT >= RmWideAfter && !rmBlkHero;
                // Lanes are planned every 0.5 s; hero blockers only ever get the narrow 3-unit
                // limit.
                if (RmPlanLane(route, wd, wide ? RmLaneWide : 3f, out float lane, out float along)
                    && (rmSideT <= 0f || Mathf.Abs(lane - rmSide) > 0.3f)) {
                    rmSide = lane;
                    // The step lasts the time to pass the blocker at rmCap, plus 1 s, clamped to
                    // 2.5–10 s: along 2, radius 0.6, blocker 0.5, cap 1 gives 5.6 s.
                    rmSideT = Mathf.Clamp((along + radius + rmBlkR + 1.5f) / Mathf.Max(0.6f, rmCap) + 1f, 2.5f, 10f);
                }
            }
            // After 8 s blocked and unseen: a clocked body snaps to the clock if that is more than
            // radius plus 5 away, otherwise it jumps that far onward.
            if (rmBlockT >= 8f && !seen) {
                if (route.clock) {
                    route.Clock(ElyClock.RealNow(), TallyWalk * RmQaMul, out float s, out _);
                    if (Mathf.Abs(s - rmS) > radius + 5f) { RmSnap(s, "blocked"); return; }
                }
                RmSnap(rmS + wd * (radius + 5f), "blocked");
            }
        }
        // pick a sideways offset that clears the blocker, nearer side first
        bool RmPlanLane(ElyRoamerRoute r, int wd, float maxLane, out float lane, out float along) {
            lane = 0f;
            Vector3 at = r.At(rmS);
            Vector3 fwd = r.Dir(rmS) * wd;
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            float dx = rmBlkPos.x - at.x, dz = rmBlkPos.z - at.z;
            // along and side are the blocker's offsets ahead of and beside the current route
            // point.
            along = dx * fwd.x + dz * fwd.z;
            float side = dx * right.x + dz * right.z;
            float clr = radius + rmBlkR + 0.35f;
            // pos and neg are the nearest lanes that clear the blocker on either side, each at
            // least 0.6 off the line.
            float pos = Mathf.Max(side + clr, 0.6f);
            float neg = Mathf.Min(side - clr, -0.6f);
            // The nearer side is tried first, with a 0.6 bias toward the right: side 0.2 and
            // clearance 1.45 give pos 1.65, neg -1.25, so the right goes first.
            bool posFirst = pos <= -neg + 0.6f;
            for (int i = 0; i < 2; i++) {
                float m = (i == 0) == posFirst ? pos : neg;
                if (Mathf.Abs(m) <= maxLane && RmLaneFree(at, fwd, right, m, along, clr)) { lane = m; return true; }
            }
            return false;
        }
        // a lane is free when its points before, beside and past the blocker are walkable and open
        bool RmLaneFree(Vector3 R, Vector3 f, Vector3 rt, float m, float along, float clr) {
            Vector3 prev = Pos;
            for (int i = 0; i < 3; i++) {
                // Samples lie one clearance before the blocker, beside it and one clearance past
                // it.
                float ahead = i == 0 ? along - clr : i == 1 ? along : along + clr;
                // Each sample is at least 1.2 ahead, so a blocker close behind still yields points
                // in front.
                Vector3 q = R + rt * m + f * Mathf.Max(1.2f, ahead);
                q.y = 0f;
                if (!World.Walkable(q) || World.Blocked(q, radius * 0.85f) || World.InSafeZone(q)) return false;
                // With navigation on, each leg from the body through the samples must be an open
                // line.
                if (Nav.SafeOn && !Nav.LineOpen(prev, q, navSize, false, false)) return false;
                // A sample too close to any other body makes the lane unusable.
                if (RmBodyNear(q, 0.3f)) return false;
                prev = q;
            }
            return true;
        }
        // ask a blocking body to step aside (a dormant statue makes way after a while)
        bool RmAskYield(Enemy o, ElyRoamerRoute r, int wd) {
            // A dormant statue is asked only after 3 s of blocking.
            if (o && o.elyDormant && o.kind == EnemyKind.VigilStatue) return rmBlockT >= 3f && o.StatueMakeWay();
            // Only idle, living, free Elysium bodies that are not props, bosses or puppets are
            // asked to move.
            if (!o || o.dead || o.puppet || o.isProp || o.isBoss || o.elyDormant || o.busy || o.st != S.Idle || !o.IsEly || ElyTurn.Busy(o)) return false;
            if (o.kind == EnemyKind.Gnomon || o.kind == EnemyKind.Longwalker) return false;
            // The blocker is measured against its own nearest route point.
            float s = r.Project(o.Pos);
            Vector3 at = r.At(s);
            Vector3 fwd = r.Dir(s) * wd;
            Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
            bool stepping = rmSideT > 0f && Mathf.Abs(rmSide) > 0.05f;
            float side = (o.Pos.x - at.x) * right.x + (o.Pos.z - at.z) * right.z;
            float sign;
            // If this body is already stepping aside, the blocker is sent the other way; otherwise
            // to the side it already leans past 0.3, or else toward its home's side.
            if (stepping) sign = rmSide > 0f ? -1f : 1f;
            else if (Mathf.Abs(side) > 0.3f) sign = side > 0f ? 1f : -1f;
            else sign = (o.home.x - at.x) * right.x + (o.home.z - at.z) * right.z >= 0f ? 1f : -1f;
            // The target spot clears both radii with a 0.9 margin and sits 0.5 ahead.
            float gap = radius + o.radius + 0.9f;
            if (o.ElyEcoGo(at + right * (sign * gap) + fwd * 0.5f, 5f)) return true;
            // The far side is tried only when this body is not stepping, since stepping already
            // claims that side.
            return !stepping && o.ElyEcoGo(at - right * (sign * gap) + fwd * 0.5f, 5f);
        }
        /// <summary>
        /// Probing this way also overwrites the recorded blocker fields.
        /// </summary>
        bool RmBodyOnWay(Vector3 to) {
            Vector3 d = to - Pos; d.y = 0f;
            float len = d.magnitude;
            // A target within 0.05 counts as no body on the way.
            return len > 0.05f && RmBodyAhead(d / len, len);
        }
        // the nearest body in the walking path; remembers it as the blocker
        bool RmBodyAhead(Vector3 dir, float reach) {
            Vector3 me = Pos;
            float best = float.MaxValue;
            rmBlkMon = null; rmBlkHero = false;
            float along;
            var list = Active;
            for (int i = 0; i < list.Count; i++) {
                var e = list[i];
                // Soul-mode and bodiless enemies do not block.
                if (e && e != this && !e.dead && e.soulMode == SoulMode.None && !e.elyNoBody
                    && RmInPath(me, dir, reach, radius + e.radius + 0.2f, e.Pos, out along) && along < best) {
                    best = along; rmBlkPos = e.Pos; rmBlkR = e.radius; rmBlkMon = e; rmBlkHero = false;
                }
            }
            var hero = Player.I;
            if (hero && !hero.dead && !hero.ghost && RmInPath(me, dir, reach, radius + hero.radius + 0.2f, hero.Pos, out along) && along < best) {
                best = along; rmBlkPos = hero.Pos; rmBlkR = hero.radius; rmBlkMon = null; rmBlkHero = true;
            }
            foreach (var kv in Net.Remotes) {
                var rp = kv.Value;
                // Remote players count as radius 0.5 bodies, with the same 0.2 margin.
                if (rp && !rp.dead && RmInPath(me, dir, reach, radius + 0.7f, rp.Pos, out along) && along < best) {
                    best = along; rmBlkPos = rp.Pos; rmBlkR = 0.5f; rmBlkMon = null; rmBlkHero = true;
                }
            }
            // While found and active, the bell blocks as a 2.4-radius body but is not a monster
            // the body can ask to yield.
            if (RmDayward(out Vector3 bell) && RmInPath(me, dir, reach, radius + 2.4f, bell, out along) && along < best) {
                best = along; rmBlkPos = bell; rmBlkR = 2.4f; rmBlkMon = null; rmBlkHero = false;
            }
            return best < float.MaxValue;
        }
        /// <summary>
        /// Uses the same body set as RmBodyAhead, but checks a point with a given pad instead of a
        /// path.
        /// </summary>
        bool RmBodyNear(Vector3 q, float pad) {
            var list = Active;
            for (int i = 0; i < list.Count; i++) {
                var e = list[i];
                if (e && e != this && !e.dead && e.soulMode == SoulMode.None && !e.elyNoBody) {
                    float r = radius + e.radius + pad;
                    if (RmFlat2(e.Pos, q) < r * r) return true;
                }
            }
            var hero = Player.I;
            if (hero && !hero.dead && !hero.ghost) {
                float r = radius + hero.radius + pad;
                if (RmFlat2(hero.Pos, q) < r * r) return true;
            }
            foreach (var kv in Net.Remotes) {
                var rp = kv.Value;
                if (rp && !rp.dead) {
                    float r = radius + 0.5f + pad;
                    if (RmFlat2(rp.Pos, q) < r * r) return true;
                }
            }
            if (RmDayward(out Vector3 bell)) {
                float r = radius + 2.4f + pad;
                if (RmFlat2(bell, q) < r * r) return true;
            }
            return false;
        }
        static bool RmInPath(Vector3 me, Vector3 dir, float reach, float min, Vector3 q, out float along) {
            float dx = q.x - me.x, dz = q.z - me.z;
            along = dx * dir.x + dz * dir.z;
            // Only things ahead by more than 0.05 and within reach plus their width count.
            if (along <= 0.05f || along > reach + min) return false;
            // The cross product gives the sideways distance from the path line, compared with 95%
            // of the combined width.
            return Mathf.Abs(dx * dir.z - dz * dir.x) < min * 0.95f;
        }
        // DayTurn's bloom bell position (no collider) - looked up again every few seconds until found
        static bool RmDayward(out Vector3 at) {
            at = Vector3.zero;
            if (!rmBloom) {
                if (World.Map != MapId.Elysium || Time.time - rmBloomLook < 5f) return false;
                rmBloomLook = Time.time;
                rmBloom = Object.FindFirstObjectByType<TallBloomShell>();
                rmBloomDay = rmBloom ? rmBloom.transform.Find("dayward") : null;
                if (!rmBloom) return false;
            }
            // The bell counts only while its dayward child is active.
            if (!rmBloomDay || !rmBloomDay.gameObject.activeInHierarchy) return false;
            Transform tr = rmBloom.transform;
            // The bell point sits 0.6 in front of the bloom.
            at = tr.position + tr.forward * 0.6f;
            return true;
        }
        // jump the body to a route point, unless that lands in a safe zone
        void RmSnap(float s, string why) {
            var route = rmRoute; if (route == null) return;
            s = Mathf.Clamp(s, 0f, route.len);
            // from is 1.5 behind the target in the direction of travel, so the nav clamp teleports
            // along the route.
            float back = s >= rmS ? -1.5f : 1.5f;
            Vector3 at = route.At(s), from = route.At(Mathf.Clamp(s + back, 0f, route.len));
            Vector3 to = Nav.SafeOn ? Nav.ClampTeleport(from, at, navSize, false) : at; to.y = 0f;
            if (World.InSafeZone(to)) return;
            transform.position = World.Resolve(to, radius);
            rmS = s;
            rmBlockT = rmStallT = rmSideT = rmSideOff = rmSide = 0f;
            rmPaused = false; vel = Vector3.zero;
            rmAfter = transform.position;
            // The calm stamp is armed only when idle, so the next frame's shove undo measures from
            // the snapped spot.
            rmAfterFrame = st == S.Idle ? Time.frameCount : -10;
        }

        private float RmQaMul => 1f;
        void RmQaEnd() {
        }
        void RmProgress(float dt, bool moved, float off) {
        }

        // the shadow's bearing swings from 80 to 120 degrees across the lit hours;
        // its length follows the sun's height
        static float GnShadowYaw(out float len, out bool sun) {
            // y runs from 0 at hour 6 and is clamped to 0..1; l = sin(yπ) is 0 at both ends and 1
            // at mid-range.
            float h = ElyClock.HourOf(ElyClock.T)
                    , y = Mathf.Clamp01((h - 6f) / RmWideAfter)
                    , l = Mathf.Sin(y * Mathf.PI); sun = h >= 6f && h < 18f;
            // The length comes from an elevation angle lerped by l and is clamped to 0.7–1.6.
            float w = Mathf.Lerp(RmSeen, 58f, l); len = Mathf.Clamp(TallyWalk / Mathf.Tan(w * Mathf.Deg2Rad), 0.7f, 1.6f);
            // The bearing swings linearly from 80 at y 0 to 120 at y 1.
            return Mathf.Lerp(80f, 120f, y);
        }
        static int GnHourGap(out float theta) {
            // The clock is folded into a 43200-second (12-hour) span and wrapped to positive for
            // negative clocks.
            double y = ElyClock.Now() % 43200d; if (y < 0) y += 43200d; // any clock sign
            // theta maps that span onto 0–360 degrees; the rounded result is folded into 0–11.
            theta = (float)(y / 43200d * 360d); return Mathf.RoundToInt(theta / RmSeen) % 12;
        }

        // the gnomon's kit.  day = dial slam or hour-hand sweep; night = slam, strokes,
        // stab or a reversed sweep, picked by range and cooldown
        void GnChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // Options are checked in priority order, and at most one attack starts per call.
            bool night = RmNight;
            // The approach runs every frame, so movement continues even when no attack starts.
            desired = Approach(to, dist, 4.6f, dt, ref spdMul);
            // Nothing is chosen until RmReady holds.
            if (!RmReady) return;
            // gap is measured to the hero's edge, not its centre.
            float gap = dist - p.radius;
            // The slam is tried first at any hour once within 4.2.
            if (gap <= 4.2f && rmCdA <= 0f && AttackTokens.HeavyFree(this) && BeyondToken()) { GnDialSlam(p); return; }
            if (!night) {
                if (gap <= 13f && rmCdB <= 0f && AttackTokens.HeavyFree(this) && BeyondToken()) GnHand(p, false); // hourhand
                return;
            }
            // At night, strokes need a mid-range gap of 4.4–9.6 and ElyRule's signature allowance.
            if (gap >= 4.4f && gap <= 9.6f && rmCdC <= 0f && ElyRule.SignatureAllowed(this) && AttackTokens.HeavyFree(this) && BeyondToken()) { GnStrokes(p); return; }
            if (gap <= 9.5f && rmCdD <= 0f && AttackTokens.HeavyFree(this) && BeyondToken()) { GnStab(p); return; }
            if (gap <= 13f && rmCdB <= 0f && AttackTokens.HeavyFree(this) && BeyondToken()) GnHand(p, true); // sweep
        }

        // -v- DIAL SLAM (both hours) -v-------------------------------------
        void GnDialSlam(Player p) { // a circle around the gnomon; the counter is to move out of it
            // The circle is fixed where the gnomon stands when the attack starts; the heavy token
            // is held for the windup, and the state goes to Recover only when the circle lands.
            BeginAttack(p ? (p.Pos - Pos) : transform.forward);
            Vector3 c = Pos; c.y = 0f;
            float windup = TallyWalk * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, windup);
            if (rmRig) rmRig.slam = 1f; // the rig cues the slam arm; the hit comes from the circle below
            bool night = RmNight;
            // Every unit inside radius 4 at impact is hit and knocked away from the centre.
            tg = Telegraph.Circle(c, 4f, windup, RmCol, () => {
                ImpactFlash.Spawn(c + Vector3.up * 0.6f, night ? Art.Hex("ffb04a") : Art.Hex("f2ead8"), 1.6f, 0.12f); // the slam flash
                Fx.Dust(c, 16, 4f, Game.CurrentMapDust); RingWave.Spawn(c, night ? Art.Hex("ff9a34") : Art.Hex("e8e0cc"), 4.2f, 0.4f, 0.3f, 0.15f);
                Combat.Circle(c, 4f, Team.Enemy, u => RmHit(u, 1.6f, u.Pos - c, 7f));
                Snd("heavy", 0.6f, 0.08f); st = S.Recover; t = 0;
            });
            // A 6 s slam cooldown; atkCd outlasts the windup by 0.7 s.
            rmCdA = 6f; atkCd = windup + 0.7f;
            RmLog("slam");
        }

        // -v- THE HOURHAND (day) / ARC SWEEP (night) -----------------------
        // six rectangles 18 degrees apart, starting 45 degrees off the hero's
        // bearing, each released one beat after the last; each beam is cut to
        // the open navmesh length.
        void GnHand(Player p, bool night) {
            // A bearing of 0 points along +z, from Atan2(x, z).
            Vector3 c = Pos; c.y = 0f;
            Vector3 d = Flat(p.Pos - c); float bearing = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            // By day, beams run at bearing -45, -27, -9, +9, +27, +45, spanning the hero's bearing
            // evenly; at night the same fan is swept from +45 downward.
            float sign = night ? -1f : 1f; float from = bearing - 45f * sign;
            float windupMul = ElyRule.WindupMul(this);
            // Night windups are 10% shorter; both windup and beat scale with ElyRule's multiplier.
            float windup = (night ? 0.9f : 1f) * windupMul, beat = 0.3f * windupMul;
            BeginAttack(d);
            // The heavy token covers the windup plus the five beats until the last beam.
            AttackTokens.TakeHeavy(this, windup + beat * 5f);
            // Beam i lands at windup + beat × i.
            for (int i = 0; i < 6; i++) {
                float a = (from + sign * 18f * i) * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                float len = 14f;
                // With navigation on, each beam is cut to the open length, never below 1.
                if (Nav.SafeOn) len = Mathf.Max(1f, Nav.OpenLength(c, dir, 14f, NavSize.S)); // beam fits the open ground
                bool last = i == 5;
                var tel = Telegraph.Rect(c, dir, len, 1.8f, windup + beat * i, RmCol, () => {
                    Vector3 mid = c + dir * (len * 0.5f);
                    Fx.Dust(mid, 6, 2.4f, Game.CurrentMapDust);
                    if (night) Fx.Glow(mid + Vector3.up * 0.3f, Art.Hex("ff9a34"), 4, len * 0.4f, 0.6f, 0.07f, 0.4f);
                    // Every beam knocks along d, the bearing to the hero when the sweep began, not
                    // along its own direction.
                    Combat.Rect(c, dir, len, 1.8f, Team.Enemy, u => RmHit(u, TallyWalk, d, 4f));
                    RmFriendlyRect(c, dir, len, 1.8f, TallyWalk); // friendly fire
                    Snd(last ? "heavy" : "hit", last ? 0.4f : 0.25f, 0.08f);
                    if (last) { st = S.Recover; t = 0; }
                });
                // Only the last beam becomes tg, and only it sets Recover.
                if (last) tg = tel;
            }
            // The rig animates the hand from the same start angle and timing as the beams.
            if (rmRig) rmRig.Hand(from, sign, Time.time, windup, beat);
            // A 9 s cooldown, shared by the day hand and the night sweep.
            rmCdB = 9f; atkCd = windup + beat * 5f + 0.6f;
            RmLog(night ? "sweep" : "hourhand");
        }
    }
}
