/*
 * Steers an enemy across a grid navigation layer. SeekPoint turns a target point into a flat move
 * vector using a cached body-line test, a throttled route query, or the hero flow field, and
 * RingDesired uses it to move toward an attack-ring slot. NavSteer then bends that wish around
 * walls and nearby bodies by scoring sixteen 22.5-degree directions for danger and interest, and
 * switches to wall following when no open direction leads toward the goal. FillSepBuckets builds a
 * static bucket grid over the separation snapshot, which GatherNear, GatherBodies, BodyAhead and
 * SepNear query for neighbours. NavWatch and ReturnWatch sample progress every half second and,
 * after repeated stalls, drop a post, skip breadcrumbs, hop along the field or teleport home.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Returns a flat vector toward p that is not normalised. With an open body line it is the
        /// raw offset; otherwise it is the route-corner or hero-field direction scaled to max(0.5,
        /// distance), so its length still tracks distance. Example: p is 10 away behind a wall, so
        /// the result points at the next corner with length 10.
        /// </summary>
        private Vector3 SeekPoint(Vector3 p)
        {
            // NavSteer reads this stamp: a wish produced by SeekPoint on the same frame counts as
            // path-derived and may pass straight through.
            seekFrame = Time.frameCount;
            Vector3 d = p - Pos; d.y = 0f;
            seekT -= Time.deltaTime;
            // The line test is cached for 0.15 s, but it is redone at once if p has moved more
            // than 2 units (4 squared) since the last test.
            if (seekT <= 0f || (p - seekAt).sqrMagnitude > 4f) { seekT = 0.15f; seekAt = p; seekLos = Nav.BodyLineOpen(Pos, p, navSize, radius, false); }
            if (seekLos) { seekRoute = false; return d; }
            if (TryPointRoute(p, out Vector3 step))
                return step.normalized * Mathf.Max(0.5f, d.magnitude);
            if (HeroField.Dir(Pos, navSize, out Vector3 f, out _))
                return f * Mathf.Max(0.5f, d.magnitude);
            return d;
        }

        /// <summary>
        /// Same as SeekPoint, but it also stamps guardPointFrame first.
        /// </summary>
        private Vector3 SeekGuardPoint(Vector3 p)
        {
            guardPointFrame = Time.frameCount;
            return SeekPoint(p);
        }

        /// <summary>
        /// Route state resets when the nav Version changes or the goal moves more than 1 unit. The
        /// result is true only when a route corner exists, lies more than 0.2 units away (0.04
        /// squared) and can be reached along an open body line.
        /// </summary>
        private bool TryPointRoute(Vector3 p, out Vector3 step)
        {
            if (seekVersion != Nav.Version || (p - seekGoal).sqrMagnitude > 1f)
            {
                seekRoute = false;
                seekRouteAt = 0f;
                seekVersion = Nav.Version;
                seekGoal = p;
            }
            // Between queries the last cached corner is reused, so step stays valid on frames when
            // no new query runs.
            step = seekCorner - Pos; step.y = 0f;
            if (Time.time >= seekRouteAt)
            {
                // Gives this enemy a caller id once. It skips 0 when the counter wraps, so 0 keeps
                // meaning unassigned.
                if (seekCaller == 0) seekCaller = nextSeekCaller = nextSeekCaller + 1 == 0 ? nextSeekCaller + 2 : nextSeekCaller + 1;
                if (Nav.RouteNext(Pos, p, navSize, out Vector3 np, radius, seekCaller)) { seekCorner = np; seekRoute = true; step = np - Pos; step.y = 0f; }
                // When the route is deferred the next call asks again. Otherwise the next query
                // waits 0.35 s plus 0 to 0.06 s, chosen by the low two bits of netId.
                seekRouteAt = Nav.RouteDeferred ? Time.time : Time.time + 0.35f + (netId & 3) * 0.02f;
            }
            return seekRoute && step.sqrMagnitude > 0.04f && Nav.BodyLineOpen(Pos, seekCorner, navSize, radius, false);
        }

        /// <summary>
        /// Slerps by 1 - exp(-8 dt), so the turn rate does not depend on frame rate; at 60 fps that
        /// is about 0.125 per frame. Near-zero directions are ignored because LookRotation needs a
        /// non-zero vector.
        /// </summary>
        private void FaceFlat(Vector3 dir, float dt)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir),
                    1f - Mathf.Exp(-8f * dt));
        }

        /// <summary>
        /// Changes desired and spdMul only when ring slots apply. It returns early if nav or slots
        /// are off, the enemy is off the grid, or the target moves faster than 3 units/s (9
        /// squared).
        /// </summary>
        private void RingDesired(Player target, Vector3 to, float dist, bool waiting,
                                 ref Vector3 desired, ref float spdMul)
        {
            if (!target || !Nav.On || !Nav.Slots || !NavAgent || Nav.Index(Pos) < 0) return;
            if (target.vel.sqrMagnitude > 9f) return;
            int kind = AttackRing.SlotPos(this, target, out Vector3 slot);
            if (kind == 0) return;
            Vector3 chaseDir = dist > 0.001f ? to / dist : transform.forward;
            // Kind 3 holds still, facing the target, once the field path distance is within ringR
            // + 2. If the field has no value, straight distance is used instead.
            if (kind == 3)
            {
                float mPath = HeroField.PathMPeek(Pos, navSize);
                if (float.IsInfinity(mPath)) mPath = dist;
                if (mPath <= ringR + 2f) { desired = Vector3.zero; FaceFlat(chaseDir, Time.deltaTime); return; }
                desired = to;
                return;
            }
            // waiting (not roaming) skirmisher stops at the standoff, not on top of the player
            if (waiting && kind == 1)
            {
                Vector3 away = slot - target.Pos; away.y = 0f;
                float d = away.magnitude;
                // Moves the slot outward along the same ray from the player, so a slot 3 units out
                // becomes 3 + TallyWalk units out.
                if (d > 0.001f) slot = target.Pos + away * ((d + TallyWalk) / d);
            }
            Vector3 step;
            step = SeekPoint(slot); step.y = 0f;
            float sm = step.magnitude;
            // Within 0.5 units of the slot, the enemy sways sideways on a sine wave whose phase
            // depends on netId, at 12% speed, still facing the target.
            if (sm < 0.5f) { desired = Vector3.Cross(Vector3.up, chaseDir) * Mathf.Sin(Time.time * 1.3f + netId * 0.7f); spdMul *= 0.12f; FaceFlat(chaseDir, Time.deltaTime); return; }
            desired = step;
            // Speed ramps linearly from 45% at the slot to full at 1.5 units; for example sm =
            // 0.75 gives 0.725.
            if (sm < 1.5f) spdMul *= Mathf.Lerp(0.45f, 1f, sm / 1.5f);
        }

        /// <summary>
        /// Tries the cheapest exits first: off grid, melee commit, clear forward lane, previous
        /// heading, body stop, zero forward danger. Only after those does it run full context
        /// steering or wall walking. navSteerMode records the branch: 0 pass-through, 1 context, 2
        /// wall walk, 3 previous heading, 4 stopped or slowed.
        /// </summary>
        private Vector3 NavSteer(Vector3 wish, float dt)
        {
            float wishMag = wish.magnitude;
            if (wishMag < 0.01f || !Steering) return wish;
            if (Nav.Index(Pos) < 0)
                return SteerAroundWalls(wish, dt);
            Vector3 wishDir = new Vector3(wish.x / wishMag, 0f, wish.z / wishMag);

            Player meleeP = Player.I;
            Vector3 toMeleeP = meleeP ? meleeP.Pos - Pos : Vector3.zero; toMeleeP.y = 0f;
            float mPd2 = toMeleeP.sqrMagnitude;
            // 324 is 18 squared, so the previous-heading shortcut is used only with no local
            // player or one farther than 18 units.
            bool losOuter = !meleeP || mPd2 > 324f;
            navSteerMode = 0;
            // A wall walk is dropped if NavSteer has not run for more than 15 frames, so a stale
            // walk does not resume.
            if (walling && Time.frameCount - wallFrame > 15) walling = false;
            wallFrame = Time.frameCount;

            if (meleeP && st == S.Chase && !RangedRole && attackRange <= 4.5f)
            {
                float commit = radius + attackRange + meleeP.radius + 1f;
                // The dot test passes when the wish is within about 45 degrees of the player
                // (cosine 0.7). Inside commit range a melee chaser then skips avoidance entirely.
                if (mPd2 < commit * commit && Vector3.Dot(wishDir, toMeleeP) > 0.7f * Mathf.Sqrt(mPd2))
                { walling = false; steerPrev = wishDir; steerHas = true; steerGain = 1f; return wish; }
            }

            // While unjamT is positive no bodies are gathered, so only walls count as danger.
            int nb = unjamT > 0f ? 0 : GatherBodies();
            float bAng = Mathf.Atan2(wishDir.z, wishDir.x) * Mathf.Rad2Deg;
            if (bAng < 0f) bAng += 360f;
            // Floors the heading into a slot index; forward and forwardR bracket the wish.
            // Example: a 30-degree heading gives 30 / 22.5 = 1.33, so slots 1 and 2.
            int forward = (int)(bAng / 22.5f) & 15;
            int forwardR = forward + 1 & 15;
            bool holds = navBranch == 1 || navBranch == 2 || navBranch == 3 || seekFrame == Time.frameCount;
            // Probes about two frames of travel ahead, with dt floored at 1/60 and the result
            // clamped to 0.3 to 0.8. At speed 6 and 60 fps, 6 * 0.0167 * 2 = 0.2, which clamps to
            // 0.3.
            float lead = Mathf.Clamp(wishMag * Mathf.Max(dt, 0.0166666675f) * 2f, 0.3f, 0.8f);
            if (holds && Nav.BodyLineOpen(Pos, Pos + wishDir * lead, navSize, radius, false)
                && !BodyIn(forward, nb) && !BodyIn(forwardR, nb))
            { walling = false; steerPrev = wishDir; steerHas = true; steerGain = 1f; return wish; }

            // Keeps the previous heading when it is within 60 degrees of the wish and its lead
            // line is open. Every third frame, offset by netId, this is skipped so the full
            // evaluation still runs.
            if (losOuter && steerHas && !walling && steerGain >= 0.75f
                && Vector3.Dot(steerPrev, wishDir) > 0.5f && (Time.frameCount + netId) % 3 != 0
                && Nav.BodyLineOpen(Pos, Pos + steerPrev * lead, navSize, radius, false))
            { navSteerMode = 3; return steerPrev * (wishMag * steerGain); }

            if (Time.time - navLocalAt < 0.05f && navWishDist < 2.5f
                && (BodyIn(forward, nb) || BodyIn(forwardR, nb)))
            {
                // A ranged enemy with a post waits up to 0.6 s behind a body. After that it blocks
                // that post for 3 s and falls through to normal avoidance.
                if (!RangedRole || !hasPost || (navWaitT += dt) <= 0.6f)
                {
                    walling = false; navSteerMode = 4; steerGain = 0f;
                    // blocked direction is unusable
                    return Vector3.zero;
                }
                postBlock = postPos;
                postBlockUntil = Time.time + 3f; hasPost = false; onPost = false;
                postRetryAt = Time.time;
                navWaitT = 0f;
            } else navWaitT = 0f;

            float c0 = SlotDanger(forward, nb);
            float c16 = SlotDanger(forwardR, nb);
            // With no danger in either forward slot, the wish passes through unless a wall walk is
            // active and not yet done.
            if (c0 <= 0f && c16 <= 0f)
            {
                if (!walling || WallWalkDone(true))
                { walling = false; steerPrev = wishDir; steerHas = true; steerGain = 1f; return wish; }
            }

            // Starts above any possible danger, since probes give at most 1 and bodies at most
            // 0.5.
            float ctxMin = 9f;
            for (int i = 0; i < 16; i++)
            {
                float d = i == forward ? c0 : i == forwardR ? c16 : SlotDanger(i, nb);
                ctxDanger[i] = d;
                if (d < ctxMin) ctxMin = d;
                // Interest is the cosine to the wish, plus 0.15 times the cosine to the last
                // heading so the choice does not flip between slots.
                ctxInterest[i] = Vector3.Dot(slotDir[i], wishDir)
                    + (steerHas ? 0.15f * Vector3.Dot(slotDir[i], steerPrev) : 0f);
            }
            int bk = -1;
            float bv = float.NegativeInfinity;
            float lim = ctxMin + 0.05f;
            // Picks the most interesting slot among those within 0.05 of the lowest danger.
            for (int i = 0; i < 16; i++)
                if (ctxDanger[i] <= lim && ctxInterest[i] > bv) { bv = ctxInterest[i]; bk = i; }

            navSteerMode = 1;
            if (walling && WallWalkDone(bv > 0.3f)) walling = false;
            if (!walling)
            {
                // No usable slot, or the best one points more than about 105 degrees from the wish
                // (cosine -0.25). Unless a recent nav goal on branch 4, 5 or 7 faces a forward
                // wall, the enemy just creeps at 20%; in that case it starts a wall walk.
                if (bk < 0 || bv < -0.25f)
                {
                    if (!(Time.time - navGoalAt < 0.1f
                          && (navBranch == 4 || navBranch == 5 || navBranch == 7))
                        || WallDanger(forward) < 0.5f && WallDanger(forwardR) < 0.5f)
                    { navSteerMode = 4; steerGain = 0.2f; return wish * 0.2f; }
                    StartWallWalk(wishDir, forward);
                }
            }
            if (walling)
            {
                int wk = WallSlot();
                if (wk >= 0)
                {
                    navSteerMode = 2;
                    bk = wk;
                    Vector3 dir = slotDir[wk];
                    steerPrev = steerHas ? Vector3.Slerp(steerPrev, dir, 1f - Mathf.Exp(-14f * dt)) : dir;
                    if (steerPrev.sqrMagnitude < 0.0001f) steerPrev = dir; else steerPrev.Normalize();
                    wallHead = dir; steerHas = true; steerGain = 1f;
                    return steerPrev * wishMag;
                }
                // Every slot is blocked, so wall walking ends and the enemy creeps.
                walling = false;
                steerGain = 0.2f;
                return wish * 0.2f;
            }

            // Fits a parabola through the best slot and its two neighbours to aim between slots.
            // Example: il 0.7, ic 0.9, ir 0.5 gives curv -0.6 and sub -0.17, so the heading shifts
            // about 3.75 degrees toward the left neighbour.
            int leftK = bk + 15 & 15, rightK = bk + 1 & 15;
            float sub = 0f;
            if (ctxDanger[leftK] <= lim && ctxDanger[rightK] <= lim)
            {
                float il = ctxInterest[leftK], ic = ctxInterest[bk], ir = ctxInterest[rightK];
                float curv = il - 2f * ic + ir;
                if (curv < -0.0001f) sub = Mathf.Clamp(0.5f * (il - ir) / curv, -0.5f, 0.5f);
            }
            float a = (bk + sub) * 22.5f * Mathf.Deg2Rad;
            Vector3 target = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            if (steerHas)
            {
                steerPrev = Vector3.Slerp(steerPrev, target, 1f - Mathf.Exp(-12f * dt));
                if (steerPrev.sqrMagnitude < 0.0001f) steerPrev = target; else steerPrev.Normalize();
            }
            else steerPrev = target;
            steerHas = true;
            // Half speed when even the chosen slot is almost fully dangerous.
            steerGain = ctxDanger[bk] >= 0.99f ? 0.5f : 1f;
            return steerPrev * (wishMag * steerGain);
        }

        /// <summary>
        /// Takes the larger of a near probe (weight 1) and a far probe (weight 0.5). If that is
        /// below 0.5, it raises the result to the strongest body within about 41 degrees of the
        /// slot (cosine 0.75).
        /// </summary>
        private float SlotDanger(int k, int nb)
        {
            Vector3 dir = slotDir[k];
            float d = Mathf.Max(Probe(Pos + dir * (radius + 0.6f), 1f),
                                Probe(Pos + dir * (radius + 1.8f), 0.5f));
            if (d < 0.5f)
                for (int i = 0; i < nb; i++)
                    if (bodyVal[i] > d && Vector3.Dot(bodyDir[i], dir) > 0.75f) d = bodyVal[i];
            return d;
        }

        private bool BodyIn(int k, int nb)
        {
            for (int i = 0; i < nb; i++)
                if (Vector3.Dot(bodyDir[i], slotDir[k]) > 0.75f) return true;
            return false;
        }

        /// <summary>
        /// Same two probes as SlotDanger, with bodies left out.
        /// </summary>
        private float WallDanger(int k)
        {
            Vector3 dir = slotDir[k];
            return Mathf.Max(Probe(Pos + dir * (radius + 0.6f), 1f), Probe(Pos + dir * (radius + 1.8f), 0.5f));
        }

        /// <summary>
        /// Counts slots to the first gap (danger below 0.9) on each side of k0 and walks toward the
        /// nearer one. Ties are broken by which side the last heading leaned toward, then by netId
        /// parity. The first heading is 90 degrees (4 slots) off forward.
        /// </summary>
        private void StartWallWalk(Vector3 g, int k0)
        {
            int lt = 16, rt = 16;
            for (int j = 1; j < 16; j++) if (ctxDanger[k0 - j & 15] < 0.9f) { lt = j; break; }
            for (int j = 1; j < 16; j++) if (ctxDanger[k0 + j & 15] < 0.9f) { rt = j; break; }
            Vector3 lat = Vector3.Cross(Vector3.up, g);
            float lean = steerHas ? Vector3.Dot(steerPrev, lat) : 0f;
            int side = lt != rt ? (lt < rt ? 1 : -1)
                : Mathf.Abs(lean) > 0.1f
                    ? (lean > 0f ? -1 : 1)
                    : ((netId & 1) == 0 ? 1 : -1);
            walling = true;
            wallSide = side;
            wallSince = Time.time;
            wallGoalD = WallGoalDist();
            wallHead = slotDir[k0 - 4 * side & 15];
        }

        /// <summary>
        /// Rounds wallHead to a slot and turns 4 slots toward the wall side. It then sweeps back
        /// slot by slot until one is open, which keeps the enemy hugging the wall. Returns -1 when
        /// all 16 are blocked.
        /// </summary>
        private int WallSlot()
        {
            float ang = Mathf.Atan2(wallHead.z, wallHead.x) * Mathf.Rad2Deg;
            if (ang < 0f) ang += 360f;
            int k0 = (Mathf.RoundToInt(ang / 22.5f) & 15) + 4 * wallSide & 15;
            for (int j = 0; j < 16; j++)
            {
                int k = k0 - j * wallSide & 15;
                if (ctxDanger[k] < 0.9f) return k;
            }
            return -1;
        }

        private float WallGoalDist()
        {
            // Uses the fresh nav goal if one was set within 0.1 s; otherwise home while returning,
            // else the local player, else the enemy's own position.
            Vector3 goal = Time.time - navGoalAt < 0.1f ? navGoalPt
                : st == S.Return ? home : (Player.I ? Player.I.Pos : Pos);
            Vector3 toGoal = goal - Pos; toGoal.y = 0f;
            return toGoal.magnitude;
        }

        /// <summary>
        /// Ends at once on a fresh nav goal with branch 1 to 3. After 5 s, or if the goal has
        /// become more than 10 units farther away, it flips side and restarts. It finishes normally
        /// when the goal is free and at least 0.5 units closer than at the start.
        /// </summary>
        private bool WallWalkDone(bool goalFree)
        {
            if (Time.time - navGoalAt < 0.1f && navBranch >= 1 && navBranch <= 3) return true;
            float gd = WallGoalDist();
            if (Time.time - wallSince > 5f || gd > wallGoalD + 10f)
            { wallSide = -wallSide; wallSince = Time.time; wallGoalD = gd; wallHead = -wallHead; return false; }
            return goalFree && gd < wallGoalD - 0.5f;
        }

        /// <summary>
        /// Full weight w off the grid or where the footprint is blocked, 0 with clearance of at
        /// least Need + 6, and 0.35 w in narrower space.
        /// </summary>
        private float Probe(Vector3 p, float w)
        {
            int idx = Nav.Index(p);
            if (idx < 0) return w;
            if (!Nav.FootprintOpen(p, navSize, radius)) return w;
            return Nav.clear[idx] >= Nav.Need(navSize) + 6 ? 0f : 0.35f * w;
        }

        /// <summary>
        /// Fills bodyDir/bodyVal up to their capacity with touching neighbours. Enemies that are
        /// still or moving toward us score 0.5, those moving mostly away (within 45 degrees) score
        /// 0.04, other enemies 0.2, and remote players 0.35.
        /// </summary>
        private int GatherBodies()
        {
            SeparationSnapshot();
            int nb = 0;
            Vector3 me = Pos;
            int n = GatherNear(me, radius + sepMaxR + 0.9f);
            for (int k = 0; k < n && nb < bodyDir.Length; k++)
            {
                int i = nearIdx[k];
                Enemy e = sepWho[i];
                if (!e || e == this || e.dead) continue;
                Vector3 tf = sepPos[i] - me; tf.y = 0f;
                float tm = tf.magnitude;
                if (tm > radius + e.radius + 0.9f || tm < 0.001f) continue;
                tf /= tm;
                float v2 = e.vel.sqrMagnitude;
                float along = Vector3.Dot(e.vel, tf);
                bool still = v2 < 0.25f || along < 0f;
                bodyDir[nb] = tf;
                // along is the velocity part pointing from us to them, so a negative value means
                // the enemy is closing in.
                bodyVal[nb] = still ? 0.5f : along * along > 0.5f * v2 ? 0.04f : 0.2f;
                nb++;
            }
            foreach (KeyValuePair<string, RemotePlayer> p in Net.Remotes)
            {
                if (nb >= bodyDir.Length) break;
                RemotePlayer rp = p.Value;
                if (!rp || rp.dead) continue;
                Vector3 tf = rp.Pos - me; tf.y = 0f;
                float tm = tf.magnitude;
                if (tm > radius + 1.4f || tm < 0.001f) continue;
                bodyDir[nb] = tf / tm;
                bodyVal[nb] = 0.35f;
                nb++;
            }
            return nb;
        }

        /// <summary>
        /// Buckets snapshot entries into 3-unit cells covering the world plus an 8-unit margin; a
        /// Half of 100 gives (200 + 16) / 3 = 72 cells per side. Each cell holds a linked list
        /// through sepHead/sepNext. Entries outside the grid go onto the sepOver list. sepMaxR
        /// records the largest radius so queries can widen their range.
        /// </summary>
        private static void FillSepBuckets()
        {
            int g = Mathf.CeilToInt((2f * World.Half + 16f) / 3f);
            if (g != sepG || sepHead.Length != g * g)
            {
                sepG = g;
                sepHead = new int[g * g];
            }
            sepOrigin = -World.Half - 8f;
            for (int i = 0; i < sepHead.Length; i++) sepHead[i] = -1;
            if (sepNext.Length < sepPos.Length) sepNext = new int[sepPos.Length];
            sepOver = -1;
            sepMaxR = 0f;
            for (int i = 0; i < sepCount; i++)
            {
                Enemy e = sepWho[i];
                if (!e) continue;
                if (e.radius > sepMaxR) sepMaxR = e.radius;
                Vector3 pi = sepPos[i];
                int gx = Mathf.FloorToInt((pi.x - sepOrigin) / 3f);
                int gz = Mathf.FloorToInt((pi.z - sepOrigin) / 3f);
                if (gx < 0 || gz < 0 || gx >= sepG || gz >= sepG) { sepNext[i] = sepOver; sepOver = i; continue; }
                int h = gz * sepG + gx;
                sepNext[i] = sepHead[h];
                sepHead[h] = i;
            }
        }

        /// <summary>
        /// Collects indices from every cell overlapping the square around me, plus the whole
        /// overflow list. Indices beyond nearIdx's length are dropped. Callers must still check
        /// real distances.
        /// </summary>
        private static int GatherNear(Vector3 me, float range)
        {
            int n = 0;
            if (sepG > 0)
            {
                int x0 = Mathf.Max(0, Mathf.FloorToInt((me.x - range - sepOrigin) / 3f));
                int x1 = Mathf.Min(sepG - 1, Mathf.FloorToInt((me.x + range - sepOrigin) / 3f));
                int z0 = Mathf.Max(0, Mathf.FloorToInt((me.z - range - sepOrigin) / 3f));
                int z1 = Mathf.Min(sepG - 1, Mathf.FloorToInt((me.z + range - sepOrigin) / 3f));
                for (int z = z0; z <= z1; z++)
                    for (int x = x0; x <= x1; x++)
                    {
                        int i = sepHead[z * sepG + x];
                        while (i >= 0)
                        {
                            if (n < nearIdx.Length) nearIdx[n++] = i;
                            i = sepNext[i];
                        }
                    }
            }
            int o = sepOver;
            while (o >= 0) { if (n < nearIdx.Length) nearIdx[n++] = o; o = sepNext[o]; }
            return n;
        }

        /// <summary>
        /// Prefilters with snapshot positions at reach + 2, then tests overlap against live
        /// positions. The push is 6 times the overlap depth; two radius-0.5 enemies 0.6 apart
        /// overlap by 0.4 and give a push of 2.4.
        /// </summary>
        private Vector3 SepNear(Vector3 me)
        {
            Vector3 sum = Vector3.zero;
            int n = GatherNear(me, radius + sepMaxR + 2f);
            for (int k = 0; k < n; k++)
            {
                int i = nearIdx[k];
                Enemy e = sepWho[i];
                if (e == this || e.dead || e.elyNoBody) continue;
                Vector3 oi = sepPos[i];
                float reach = radius + e.radius + 2f;
                float dx = me.x - oi.x, dz = me.z - oi.z;
                if (dx * dx + dz * dz >= reach * reach) continue;
                Vector3 op = e.Pos;
                float gx = me.x - op.x, gz = me.z - op.z;
                float minD = radius + e.radius;
                float md2 = gx * gx + gz * gz;
                if (md2 >= minD * minD) continue;
                float dist = Mathf.Sqrt(md2);
                if (dist > 0.001f)
                    sum += new Vector3(gx, 0f, gz) / dist * (minD - dist) * 6f;
            }
            return sum;
        }

        /// <summary>
        /// Return state is handled by ReturnWatch. Otherwise the check runs only while chasing with
        /// a nav agent and steering, once every 0.5 s. Progress is measured as distance to the post
        /// (source 2), the recent path length (1) or straight distance (0); a change of source
        /// resets the baseline.
        /// </summary>
        private void NavWatch(Vector3 wish, float dt)
        {
            if (unjamT > 0f) unjamT -= dt;
            if (NavAgent && Steering && st == S.Return)
            {
                navPdPrev = -1f;
                navStall = Mathf.Max(0f, navStall - dt);
                ReturnWatch(dt);
                return;
            }
            retMark = -1;
            if (!NavAgent || st != S.Chase || !Steering) { navWatchT = 0f; navPdPrev = -1f;
                navStall = Mathf.Max(0f, navStall - dt); return; }
            navWatchT -= dt;
            if (navWatchT > 0f) return;
            navWatchT = 0.5f;
            Player target = Target;
            if (!target) { navPdPrev = -1f; return; }
            Vector3 toT = target.Pos - Pos; toT.y = 0f;
            float distT = toT.magnitude;
            bool ranged = RangedRole;
            float pd;
            int nowSrc;
            if (ranged && hasPost)
            {
                Vector3 op = postPos - Pos; op.y = 0f;
                pd = op.magnitude;
                nowSrc = 2;
            }
            else if (Time.time - navPathAt < 0.6f && navPathM >= 0f)
            {
                pd = navPathM;
                nowSrc = 1;
            }
            else { pd = distT; nowSrc = 0; }
            // Progress counts only when the enemy is trying to move, is free to act and is not
            // already in attack range.
            bool moving = ringKind != 2 && ringKind != 3 && wish.sqrMagnitude > 0.01f
                          && !Stunned && rootT <= 0f && !airborne
                          && (ranged ? (hasPost ? pd > TallyWalk : distT > attackRange + 1f)
                                     : distT > attackRange + target.radius + 2.5f);
            if (!moving || nowSrc != navPdSrc || navPdPrev < 0f)
            {
                navPdSrc = nowSrc;
                navPdPrev = moving ? pd : -1f;
                navStall = Mathf.Max(0f, navStall - 0.5f);
                return;
            }
            float gained = navPdPrev - pd;
            navPdPrev = pd;
            // Gaining 0.2 units lowers the stall count. A body ahead also lowers it, since being
            // stuck behind a body is not a route problem. Anything else raises it by 0.5.
            if (gained >= 0.2f) navStall = Mathf.Max(0f, navStall - 1f);
            else if (BodyAhead(wish)) navStall = Mathf.Max(0f, navStall - 0.5f);
            else navStall += 0.5f;
            // Three samples without progress switch body avoidance off for TallyWalk seconds.
            if (navStall >= 1.5f) unjamT = TallyWalk;
            if (navStall < Nav.Stall) return;
            navStall = 0f; navPdPrev = -1f;
            if (nowSrc == 2)
            {
                // bad perch, not broken route: drop it, retry once then crouch in range
                hasPost = false;
                postRetryAt = Time.time + 1.5f;
                return;
            }
            // When no hero can see it, the enemy hops along the field at most once every 10 s;
            // when seen, it gives up only if there is no line to the target.
            if (!NavWatched())
            {
                if (Time.time - navHopAt > 10f)
                { navHopAt = Time.time; HopAlongField(4f); }
            }
            else
            {
                if (!LineFor(Pos, target.Pos, navSize, true)) NavGiveUp(true);
            }
        }

        /// <summary>
        /// Reports another body within about 72 degrees ahead (cosine 0.3). It returns false when
        /// the cell ahead is closed, since that is a wall.
        /// </summary>
        private bool BodyAhead(Vector3 wish)
        {
            Vector3 d = wish; d.y = 0f;
            float dm = d.magnitude;
            if (dm < 0.001f) return false;
            d /= dm;
            if (!Nav.Open(Pos + d * (radius + 0.6f), navSize)) return false;   // true wall, not a body
            SeparationSnapshot();
            Vector3 me = Pos;
            int n = GatherNear(me, radius + sepMaxR + 0.8f);
            for (int k = 0; k < n; k++)
            {
                int i = nearIdx[k];
                Enemy e = sepWho[i];
                if (!e || e == this || e.dead) continue;
                Vector3 op = sepPos[i];
                Vector3 tf = op - me; tf.y = 0f;
                float tm = tf.magnitude;
                if (tm < 0.001f || tm > radius + e.radius + 0.8f || Vector3.Dot(tf, d) <= 0.3f * tm) continue;
                return true;
            }
            // remotes are not pack sep but still stack: bobbing under a player's nose fakes stall and flip-flop
            foreach (KeyValuePair<string, RemotePlayer> p in Net.Remotes)
            {
                RemotePlayer rp = p.Value;
                if (!rp || rp.dead) continue;
                Vector3 tf = rp.Pos - me; tf.y = 0f;
                float tm = tf.magnitude;
                if (tm > 0.001f && tm < radius + 1.3f && Vector3.Dot(tf, d) > 0.3f * tm) return true;
            }
            return false;
        }

        /// <summary>
        /// Tracks the best distance to the last breadcrumb, or home if there is none; a change in
        /// crumbN resets it. After 3 samples without getting 0.4 units closer, the crumb is
        /// skipped. After 10 such samples with no crumbs left, an unseen enemy is placed at home
        /// and set idle.
        /// </summary>
        private void ReturnWatch(float dt)
        {
            navWatchT -= dt;
            if (navWatchT > 0f) return;
            navWatchT = 0.5f;
            Vector3 wp = crumbN > 0 ? Crumb(crumbN - 1) : home;
            Vector3 to = wp - Pos; to.y = 0f;
            float d = to.magnitude;
            if (retMark != crumbN) { retMark = crumbN; retBest = d; retNoProg = 0f; return; }
            if (d < retBest - 0.4f) { retBest = d; retNoProg = 0f; return; }
            if (Stunned || rootT > 0f || airborne) return;
            retNoProg += 0.5f;
            if (crumbN > 0 && retNoProg >= 1.5f) { crumbN--; return; }
            if (retNoProg >= 5f && !NavWatched())
            { transform.position = World.Resolve(home, radius); vel = Vector3.zero; st = S.Idle; crumbN = 0; retMark = -1; retNoProg = 0f; }
        }

        /// <summary>
        /// Holds only for ring kinds 2 and 3 within ringR + 2 with slots on, and then only if it is
        /// a nav agent.
        /// </summary>
        private bool NavHolds(float dist)
        {
            if ((ringKind == 2 || ringKind == 3) && dist < ringR + 2f && Nav.On && Nav.Slots)
                return NavAgent;
            return false;
        }

        /// <summary>
        /// Counts as watched when a hero is within GoblinChase distance or the enemy is on screen.
        /// </summary>
        private bool NavWatched() => SeenByAnyHero(GoblinChase) || OnCamera();

        private bool SeenByAnyHero(float r)
        {
            float r2 = r * r;
            Player lp = Player.I;
            if (lp && !lp.dead && (lp.Pos - Pos).sqrMagnitude < r2) return true;
            foreach (KeyValuePair<string, RemotePlayer> p in Net.Remotes)
                if (p.Value && (p.Value.Pos - Pos).sqrMagnitude < r2) return true;
            return false;
        }

        private bool OnCamera()
        {
            PixelCamera pc = PixelCamera.I;
            if (!pc || !pc.cam) return false;
            // Tests the enemy's mid-height point: in front of the camera and inside the viewport
            // with a 5% margin.
            Vector3 v = pc.cam.WorldToViewportPoint(Pos + Vector3.up * height * 0.5f);
            return v.z > 0f && v.x > -0.05f && v.x < 1.05f && v.y > -0.05f && v.y < 1.05f;
        }

        /// <summary>
        /// Walks in 0.5-unit steps, at most 16 of them or up to meters. The direction comes from
        /// the hero field at its own size, then the small size, then the far field, then a portal.
        /// It stops one step short of attack range plus 1.5, or at any wall.
        /// </summary>
        private void HopAlongField(float meters)
        {
            Vector3 p = Pos;
            float done = 0f;
            for (int i = 0; i < 16 && done < meters; done += 0.5f, i++)
            {
                if (!HeroField.Dir(p, navSize, out Vector3 d, out float f)
                    && !HeroField.Dir(p, NavSize.S, out d, out f)
                    && !FarField.Dir(p, out d, out f))
                {
                    if (!HeroField.Portal(p, navSize, out Vector3 np, out f)) break;
                    d = np - p; d.y = 0f;
                    float nd = d.magnitude;
                    if (nd < 0.5f) break;
                    d /= nd;
                }
                if (f < attackRange + 1.5f) break;  // stop one step short, never underfoot
                Vector3 next = p + d * 0.5f;
                if (!Nav.BodyLineOpen(p, next, navSize, radius, false)) break;   // never through a wall
                p = next;
            }
            // done counts only completed steps, because break skips the loop increment; under one
            // step means no hop happens.
            if (done < 0.5f) return;
            Fx.Dust(Pos, 6, 2f, Game.CurrentMapDust);
            transform.position = World.Resolve(p, radius);
            vel = Vector3.zero;
            Fx.Dust(Pos, 6, 2f, Game.CurrentMapDust);
        }
    }
}
