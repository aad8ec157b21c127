/*
 * Applies per-kind damage rules, per-frame visual flair, the bound twins' grief-and-rebind cycle
 * and death handling, and picks the steering heading an enemy uses while chasing or walking home.
 * BeyondDamage, BeyondFlair, BeyondDieEarly and BeyondDie first check the Ely, Lode, Amber and
 * Rift families, which mostly take over entirely, before running their own kind rules. During a
 * chase NavGoal records breadcrumbs, then tries a cached line of sight, the hero field, the far
 * field and a portal in turn, passing the chosen route heading through Commit. If no route exists
 * for long enough it calls NavGiveUp, and ReturnGoal then walks the crumb trail home. NavReset
 * clears the routing state these methods share.
 */
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        // ------------------------------------------------------------------
        void BeyondDamage(ref Hit h)
        {
            // Each special family handles the hit wholly on its own and returns, so only the plain
            // kinds reach the switch below.
            if (IsEly) { ElyDamage(ref h); return; }
            if (IsLode) { LodeDamage(ref h); return; }
            if (IsAmber) { AmberDamage(ref h); return; }
            if (IsRift) { RiftDamage(ref h); return; }
            // Damage-over-time ticks skip every kind rule below, so pose, facing and facet checks
            // apply only to direct hits.
            if (h.isDot) return;
            // Flattened direction toward the attacker, taken from the source's position when there
            // is one and otherwise from the reversed hit direction, so the facing tests ignore
            // height.
            Vector3 toSrc = (bool)h.source ? h.source.Pos - Pos : -h.dir;
            toSrc.y = 0;

            switch (kind)
            {
                case EnemyKind.MimicSage:
                    // A player's non-physical hit sets mimicEl to that element whether or not the
                    // pose is up.
                    if (h.source is Player && h.element != Element.Physical) mimicEl = h.element;
                    if (poseT > 0)
                    {
                        // Part of the wound is mirrored back at the attacker.
                        float reflect = Mathf.Min(h.amount * 0.6f, (bool)h.source ? h.source.maxHp * 0.12f : h.amount);
                        h.amount *= 0.2f;
                        h.crit = false; h.knock = 0; h.stun = 0;
                        h.sfx = "block";
                        // Only a living player within 30 units is struck, with an unblockable
                        // Arcane hit sourced from this enemy.
                        if (h.source is Player py && py && !py.dead && (py.Pos - Pos).sqrMagnitude < 30 * 30)
                        {
                            py.Damage(new Hit { amount = reflect, source = this, dir = py.Pos - Pos, element = Element.Arcane, sfx = "magic", unblockable = true });
                            ImpactFlash.Spawn(py.Pos + Vector3.up, Art.Hex("d8c8ff"), 1f, 0.08f, false);
                            for (int b = 1; b < 5; b++)
                                Fx.Glow(Vector3.Lerp(Pos, py.Pos, b / 5f) + Vector3.up * 1.4f, Art.Hex("d8c8ff"), 1, 0.1f, 0.2f, 0.09f, 0.3f);
                        }
                        // reflectMsgT throttles the floating warning to one every 1.4 s, and the
                        // same timer also paces the Mirrorshell and PrismSentinel messages.
                        if (Time.time > reflectMsgT)
                        {
                            reflectMsgT = Time.time + 1.4f;
                            Hud.Float(Pos + Vector3.up * (height + 0.4f), "MIRRORED - stop attacking!", Art.Hex("d8c8ff"), 0.9f);
                        }
                    }
                    break;
                case EnemyKind.Mirrorshell:
                    // While staggerT runs the shell takes hits unchanged.
                    if (staggerT > 0) break;
                    // A hit arriving within 55° of the way the shell faces does 130%. Any other
                    // angle, or a source standing almost on top of it, is blocked to 40% damage
                    // and 20% knockback.
                    if (toSrc.sqrMagnitude > 0.01f && Vector3.Angle(transform.forward, toSrc) < 55f)
                    {
                        h.amount *= 1.3f;
                        if (Time.time > reflectMsgT)
                        {
                            reflectMsgT = Time.time + 1.6f;
                            Hud.Float(Pos + Vector3.up * (height + 0.4f), "SOFT SPOT!", Art.Hex("ffd34a"), 0.75f);
                        }
                    }
                    else
                    {
                        h.amount *= 0.4f;
                        h.knock *= 0.2f;
                        h.sfx = "block";
                    }
                    break;
                case EnemyKind.PrismSentinel:
                    // While exposedT runs the hit is raised 1.6x and forced critical; otherwise it
                    // drops to 30% with no knockback.
                    if (exposedT > 0)
                    {
                        h.amount *= 1.6f; // facet down — break it
                        h.crit = true;
                    }
                    else
                    {
                        h.amount *= 0.3f;
                        h.knock = 0;
                        h.sfx = "block";
                        if (Time.time > reflectMsgT)
                        {
                            reflectMsgT = Time.time + 1.6f;
                            Hud.Float(Pos + Vector3.up * (height + 0.4f), "FACETED - wait for its beams", Art.Hex("e4dcff"), 0.85f);
                        }
                    }
                    break;
            }
        }

        // ------------------------------------------------------------------
        void BeyondFlair(float dt)
        {
            if (IsEly) { ElyFlair(dt); return; }
            if (IsLode) { LodeFlair(dt); return; }
            if (IsAmber) { AmberFlair(dt); return; }
            if (IsRift) { RiftFlair(dt); return; }
            var f = Frig;
            switch (kind)
            {
                case EnemyKind.Pathwalker:
                    // stepping clears as soon as st leaves S.Windup, so the vanish and guard
                    // values below can only be set during that windup.
                    if (st != S.Windup) stepping = false;
                    if (f)
                    {
                        // vanishTarget reaches 1 only while stepping and tg.TimeLeft is under 0.3
                        // s.
                        f.vanishTarget = stepping && tg && tg.TimeLeft < 0.3f ? 1f : 0f;
                        f.guard = stepping ? 1 : 0;
                    }
                    if (stepping && tg && tg.TimeLeft < 0.3f && UnityEngine.Random.value < 0.5f)
                        Fx.Glow(Pos + Vector3.up * UnityEngine.Random.Range(0.4f, 2.2f), Art.Hex("e8f4ff"), 1, 0.4f, 0.5f, 0.1f, 0.4f);
                    break;
                case EnemyKind.MimicSage:
                    if (f) f.guard = poseT > 0 ? 1f : 0f; // reflect pose
                    // fxT serves as a countdown that resets to 0.3 s each time it reaches zero,
                    // pacing the Fx.Ring call while poseT is positive.
                    if (poseT > 0 && (fxT -= dt) <= 0f) { fxT = 0.3f; Fx.Ring(Pos, Art.Hex("d8c8ff"), 1.3f, 12, 0.6f, true, 0.08f); }
                    break;
                case EnemyKind.Mirrorshell:
                    if (f)
                    {
                        // shell is 1 while busy or during a windup flagged by shellWinding;
                        // spinRate is nonzero only while busy.
                        f.shell = busy || (shellWinding && st == S.Windup) ? 1f : 0f;
                        f.spinRate = busy ? 1150f : 0f;
                    }
                    if (st != S.Windup) shellWinding = false;
                    // DeflectShots is called on every flair tick for this kind, whatever busy is.
                    DeflectShots();
                    break;
                case EnemyKind.Glasswright:
                    if (st != S.Windup) wallCasting = false;
                    if (f) f.cast = wallCasting ? 1f : 0f;
                    break;
                case EnemyKind.BoundTwin:
                    PairTwin();
                    // Once the partner is dead and no grief countdown is running, this twin drops
                    // its tether.
                    if (twin && twin.dead && grieveT <= 0 && tether) { Destroy(tether.gameObject); tether = null; }
                    // A puppet skips the countdown, so only a non-puppet twin ever reaches Rebind
                    // from here.
                    if (grieveT > 0 && !puppet)
                    {
                        grieveT -= dt;
                        if ((fxT -= dt) <= 0f)
                        {
                            fxT = 0.35f;
                            // The Lerp value falls from 1.6 at grieveT = 6 to 0.4 at zero. With 3
                            // s left it is Lerp(0.4, 1.6, 0.5) = 1.0.
                            Fx.Ring(grieveAt, Art.Hex("f0c870"), Mathf.Lerp(0.4f, 1.6f, grieveT / 6f), 14, 0.5f, true, 0.1f);
                            Fx.Glow(grieveAt + Vector3.up * 0.3f, Art.Hex("fff0c0"), 2, 0.6f, 1.4f, 0.1f, 0.6f);
                        }
                        // Rebind runs once, on the tick grieveT crosses zero, and only if this
                        // twin is still alive.
                        if (grieveT <= 0 && !dead) Rebind();
                    }
                    break;
                case EnemyKind.PrismSentinel:
                    if (f) f.guard = exposedT > 0 ? 1f : 0f;
                    break;
                case EnemyKind.PrismArcher: break;
                case EnemyKind.Glintmagpie:
                    // flight is full while busy and otherwise follows magFly; loaded is set while
                    // any gold is stolen.
                    if (f) { f.flight = busy ? 1f : magFly; f.loaded = stolen > 0; }
                    if (stolen > 0 && UnityEngine.Random.value < 0.15f) Fx.Glow(Pos + Vector3.up * 1.5f, Art.Hex("ffd34a"), 1, 0.2f, 0.3f, 0.08f, 0.4f);
                    break;
            }
        }

        /// <summary>
        /// Respawns the fallen partner at grieveAt with half HP and half XP, links the pair both
        /// ways and leaves exactly one tether between them.
        /// </summary>
        void Rebind()
        {
            // dark is the opposite of this twin's shade, and twinCounter is set from it before
            // Spawn runs.
            bool dark = !twinDark;
            twinCounter = dark ? 1 : 0;
            var rebound = Spawn(EnemyKind.BoundTwin, grieveAt, grieveLevel, false, false, RareId.None);
            rebound.hp = rebound.maxHp * 0.5f;
            // Flagging both twins as rebound makes BeyondDie skip the grief cycle for this pair,
            // so a pair can rebind only once.
            rebound.rebound = true; this.rebound = true;
            // Example: xpValue 25 becomes Mathf.RoundToInt(12.5) = 12, since halves round to even.
            rebound.xpValue = Mathf.RoundToInt(rebound.xpValue * 0.5f);
            rebound.twin = this; twin = rebound;
            // The tether is always owned by the light twin. Both old tethers are destroyed first so
            // that only one exists.
            var drain = twinDark ? rebound : this;
            if (tether) { Destroy(tether.gameObject); tether = null; }
            if (rebound.tether) { Destroy(rebound.tether.gameObject); rebound.tether = null; }
            drain.tether = TetherFx.Create(drain, drain.twin);
            rebound.Aggro();
            ImpactFlash.Spawn(grieveAt + Vector3.up * 1.2f, Art.Hex("fff0c0"), 2.4f, 0.2f, true);
            Fx.Glow(grieveAt + Vector3.up, Art.Hex("f0c870"), 20, 1f, 2f, 0.12f, 1f);
            Hud.Float(grieveAt + Vector3.up * 2.6f, "REBOUND!", Art.Hex("f0c870"), 1.1f);
            Snd("magic", 0.6f, 0.08f);
        }

        /// <returns>true to skip the normal death flow (vessel erupting, escaped bird).</returns>
        bool BeyondDieEarly()
        {
            if (IsEly) return ElyDieEarly();
            if (IsLode) return LodeDieEarly();
            if (IsRift) return RiftDieEarly();
            // AmberDieEarly is consulted for every enemy outside the Ely, Lode and Rift families,
            // not only Amber ones.
            if (AmberDieEarly()) return true;
            // Only an escaped enemy is removed here. Its tg object is destroyed, a non-puppet with
            // a nonzero netId reports the kill with false, and its own object is destroyed.
            if (!escaped) return false;
            if (tg) Destroy(tg.gameObject);
            if (!puppet && netId != 0) Net.EnemyKilled(netId, false);
            Destroy(gameObject);
            return true;
        }

        void BeyondDie(bool credit)
        {
            if (IsEly) { ElyDie(credit); return; }
            if (IsLode) { LodeDie(credit); return; }
            if (IsAmber) AmberDie(credit);
            if (IsRift) { RiftDie(credit); return; }
            // Any tether this enemy owns is destroyed with it.
            if (tether) { Destroy(tether.gameObject); tether = null; }
            // Grief starts only when the dying BoundTwin's partner is alive, this side is not a
            // puppet, and neither twin has already rebound.
            if (kind == EnemyKind.BoundTwin && twin && !twin.dead && !puppet && !rebound && !twin.rebound)
            {
                // The surviving twin grieves and is empowered, then rebinds its partner.
                twin.grieveT = 6f;
                // grieveAt and grieveLevel keep where and at what level this twin fell, so Rebind
                // can respawn it there once the 6 s countdown ends.
                twin.grieveAt = Pos;
                twin.grieveLevel = level;
                twin.empowerT = 6f;
                Hud.Float(twin.Pos + Vector3.up * (twin.height + 0.5f), "GRIEF!", Art.Hex("f0c870"), 1f);
                twin.Snd("roar", 0.4f, 0.08f);
            }
            if (kind == EnemyKind.Glintmagpie && stolen > 0 && !puppet)
            {
                // The stolen gold is doubled and split over three piles, with the first taking the
                // remainder. Example: stolen 5 gives total 10, split into piles of 4, 3 and 3.
                int total = stolen * 2;
                const int piles = 3;
                for (int i = 0; i < piles; i++)
                    LootDrop.SpawnGold(Pos + UnityEngine.Random.insideUnitSphere * 0.8f, total / piles + (i == 0 ? total % piles : 0), "loot", 0);
                Hud.Float(Pos + Vector3.up * 2.4f, "GOLD RECOVERED!", Art.Hex("ffd34a"), 1f);
            }
        }

        internal NavSize NavSz => navSize;
        bool RangedRole => def.arch == Archetype.Ranged || def.arch == Archetype.Support;
        /// <summary>A close-range melee enemy that loses its target's trail for good walks home;
        /// ranged, support and burrowing kinds hold their post.</summary>
        bool GiveUpWhenCut => !RangedRole && attackRange <= 4.5f && def.arch != Archetype.Burrow;
        /// <summary>A target standing beyond a ranged enemy's own reach.</summary>
        bool RangedOutOfReach(float dist) =>
            RangedRole && def.arch != Archetype.Burrow && dist > attackRange + 1f;

        /// <summary>Does routing apply to this enemy? Puppets, illusions, takeovers and props
        /// steer free.</summary>
        bool NavAgent =>
            !puppet && !illusion && soulMode == SoulMode.None && !isProp;

        /// <summary>While a give-up holds, only a hit from close by breaks it.</summary>
        bool NavGiveUpHold(Hit h)
        {
            // Once navGiveUpUntil has passed, no hit holds the give-up, and a hit without a source
            // always holds it. Example: with attackRange 2, any hit from more than 5 units away on
            // the flat keeps the enemy walking home.
            if (Time.time >= navGiveUpUntil) return false;
            if (!h.source) return true;
            Vector3 d = h.source.Pos - Pos; d.y = 0;
            return d.sqrMagnitude > (attackRange + 3f) * (attackRange + 3f);
        }

        /// <param name="takeover">wander/retreat take-over (not patrol): leave crumbs from here.</param>
        void NavReset(bool takeover)
        {
            // Clears the crumbs, ring sectors, post, stall, line and portal caches and the Commit
            // history, so the next NavGoal starts fresh.
            crumbN = 0;
            crumbFrom = Pos;
            ringKind = 0;
            ringSector = ringPrevSector = -1;
            ringPrevWait = -1;
            // Timestamps are set to -99 so any time-since test treats them as long past.
            hasPost = false; navStall = 0; navPdPrev = -1f; navWatchT = 0; postRetryAt = -99f;
            navWaitT = 0;
            postBlockUntil = -99f;
            steerHas = false;
            unreachT = unjamT = losT = seekT = 0;
            homeLosT = 0;
            seekRoute = false;
            seekVersion = -1; seekFrame = -1; guardPointFrame = -1;
            fireLosT = 0;
            navPathM = -1f; navPathAt = -99f; retMark = -1; retNoProg = 0;
            fieldAt = -99f;
            portalT = 0;
            portalOk = false;
            goalHas = false;
            // Both line flags start true, so in LosCached the first clear test counts at once
            // instead of waiting for a second.
            losOk = losRaw = true;
            walling = onPost = false;
            navPostMul = 1;
            if (!takeover) return;
            // Only a takeover more than 6 units from home (36 is 6 squared) seeds the trail, with
            // the current spot as its first crumb.
            if ((Pos - home).sqrMagnitude <= 36f) return;
            if (crumbs == null) crumbs = new Vector2[CrumbCap];
            crumbs[0] = new Vector2(Pos.x, Pos.z); crumbN = 1;
        }

        /// <summary>
        /// Returns this frame's move vector. It replaces desired with a routed heading only while
        /// chasing and keeps desired's length. navBranch records the route that won: 0 none, 1 line
        /// of sight, 2 hero field, 3 far field, 4 cut off or unreachable, 5 portal, 6 field path
        /// known, 7 no field yet.
        /// </summary>
        Vector3 NavGoal(Player target, Vector3 desired, float dt)
        {
            navBranch = 0;
            // A non-agent, disabled steering, or a position with a negative Nav.Index keeps
            // desired untouched.
            if (!NavAgent || !Steering || Nav.Index(Pos) < 0) return desired;
            if (st == S.Return) return ReturnGoal(desired);
            if (st != S.Chase) return desired;
            // A crumb is recorded on every chase frame before any early return below, so the trail
            // home follows the whole chase.
            RecordCrumb();
            if (desired.sqrMagnitude < 0.0001f) return desired;
            // When seekFrame equals the current frame, routing is skipped and only navLocalAt and
            // navWishDist are stamped.
            if (seekFrame == Time.frameCount)
            {
                navLocalAt = Time.time;
                navWishDist = desired.magnitude;
                return desired;
            }
            Vector3 goal;
            if (target) goal = target.Pos;
            else if (searching) goal = lastSeen;
            else return desired;
            navGoalPt = goal;
            navGoalAt = Time.time;
            Vector3 toGoal = goal - Pos; toGoal.y = 0;
            float d = toGoal.magnitude;
            // Reach is target-relative: the strike envelope out from the target's centre eats its radius.
            bool inRange = d <= attackRange + (target ? target.radius : 0.5f) + 1f;
            if (inRange) unreachT = Mathf.Max(0f, unreachT - dt);
            if (d < 0.6f) return desired;
            // A desired heading more than about 75° off the goal (dot below 0.25) is returned
            // unchanged.
            if (Vector3.Dot(desired.normalized, toGoal / d) < 0.25f)
            {
                navLocalAt = Time.time; // intent is elsewhere: nothing to commit to
                navWishDist = desired.magnitude;
                return desired;
            }
            if (desired.magnitude < 0.8f * d) { navLocalAt = Time.time; navWishDist = desired.magnitude; return desired; } // let the steering unstick us
            bool los = LosCached(goal, d, navSize);
            if (los)
            {
                unreachT = Mathf.Max(0f, unreachT - dt);
                navBranch = 1;
                // Within 0.8 s of the last field-based step, and while still out of range, the
                // heading points straight at the goal instead of keeping desired's direction.
                if (Time.time - fieldAt < 0.8f && !inRange) return Commit(toGoal / d, dt) * desired.magnitude;
                return Commit(desired / desired.magnitude, dt) * desired.magnitude;
            }
            if (HeroField.Dir(Pos, navSize, out Vector3 f, out float m))
            {
                navBranch = 2;
                // The path metric and its time are stored so other code can read how far the field
                // route is.
                fieldAt = Time.time; navPathM = m; navPathAt = Time.time;
                // Field step blocked for this body: route around the point instead.
                if (!Nav.BodyLineOpen(Pos, Pos + f * TallyWalk, navSize, radius, false)
                    && TryPointRoute(goal, out Vector3 pf)) f = pf.normalized;
                unreachT = Mathf.Max(0f, unreachT - dt);
                return Commit(f, dt) * desired.magnitude;
            }
            if (!HeroField.Covers(Pos, navSize))
            {
                // Outside the hero's field: the far field leads toward it.
                if (FarField.Dir(Pos, out f, out m))
                {
                    navBranch = 3;
                    fieldAt = Time.time; navPathM = m; navPathAt = Time.time;
                    unreachT = Mathf.Max(0f, unreachT - dt);
                    return Commit(f, dt) * desired.magnitude;
                }
                if (FarField.CutOff(Pos))
                {
                    // The hero's island is shut off from every reachable exit: nothing to chase.
                    navBranch = 4;
                    // Only close melee kinds, or ranged kinds beyond their own reach, build up
                    // unreachT. Once it passes 3 s they give up and head straight into the return
                    // route.
                    if (target && (GiveUpWhenCut || RangedOutOfReach(d)))
                    {
                        unreachT += dt;
                        if (unreachT > 3f) { NavGiveUp(false); return ReturnGoal(home - Pos); }
                    }
                    return desired;
                }
                if (!HeroField.Has(navSize))
                {
                    // No field for this size yet: keep the current heading.
                    navBranch = 7;
                    return desired;
                }
                // A field exists but not from this enemy's component: walk to a portal.
                if (PortalDir(out f))
                {
                    navBranch = 5;
                    fieldAt = Time.time;
                    unreachT = Mathf.Max(0f, unreachT - dt);
                    return Commit(f, dt) * desired.magnitude;
                }
                navBranch = 4;
                if (target && (GiveUpWhenCut || RangedOutOfReach(d)))
                {
                    unreachT += dt;
                    if (unreachT > 3f) { NavGiveUp(false); return ReturnGoal(home - Pos); }
                }
                return desired;
            }
            // An infinite field metric at this spot means no route. Melee kinds build toward
            // giving up only while out of range and within 25 units.
            if (float.IsInfinity(HeroField.PathMPeek(Pos, navSize)))
            {
                navBranch = 4;
                // No path to the target: give up after three seconds out of reach.
                if (target && ((GiveUpWhenCut && !inRange && d < 25f) || RangedOutOfReach(d)))
                {
                    unreachT += dt;
                    if (unreachT > 3f) { NavGiveUp(false); return ReturnGoal(home - Pos); }
                }
            }
            else navBranch = 6;
            return desired;
        }

        /// <summary>Holds the previous heading through a brief reversal so the chase does not
        /// flip back and forth, and turns at a bounded rate while the player moves fast.</summary>
        Vector3 Commit(Vector3 dir, float dt)
        {
            dir.y = 0; float len = dir.magnitude;
            if (len < 0.0001f) return dir;
            dir /= len;
            // After 0.3 s with no Commit call the stored heading is stale, so the new direction is
            // taken as it is and the flip timer resets.
            if (!goalHas || Time.time - goalAt > 0.3f)
            {
                goalPrev = dir; goalHas = true; goalAt = Time.time; flipT = 0;
                return dir;
            }
            goalAt = Time.time;
            // A dot below -0.17 (a turn of roughly 100° or more) counts as a reversal, and the old
            // heading is kept for the reversal's first 0.3 s.
            if (Vector3.Dot(dir, goalPrev) < -0.17f)
            {
                flipT += dt;
                bool commit = flipT < 0.3f;
                // In the hero-field branch the old line can be held until 1.5 s, as long as its
                // metric 1.5 units ahead is finite and no more than 2 above the new line's, and
                // Nav.Open holds just past the body in that direction.
                if (!commit && navBranch == 2 && flipT < 1.5f)
                {
                    // Keep the old line while it is no worse on the field and still open.
                    float back = HeroField.PathMPeek(Pos + goalPrev * 1.5f, navSize);
                    float ahead = HeroField.PathMPeek(Pos + dir * 1.5f, navSize);
                    commit = !float.IsInfinity(back) && back <= ahead + 2f
                        && Nav.Open(Pos + goalPrev * (radius + 0.6f), navSize);
                }
                if (commit) return goalPrev;
            }
            flipT = 0;
            // A fast-moving player: turn toward the new heading at a bounded rate.
            var pl = Player.I;
            // Player velocity sqrMagnitude above 9 means a speed over 3 units/s; the heading then
            // turns by at most 4.18879 * dt radians per call.
            if (pl && pl.vel.sqrMagnitude > 9)
            {
                goalPrev = Vector3.RotateTowards(goalPrev, dir, 4.18879f * dt, 0);
                goalPrev.y = 0;
                // If the rotation leaves a near-zero vector, the new direction is taken directly
                // rather than normalizing it.
                if (goalPrev.sqrMagnitude < 0.0001f) goalPrev = dir;
                else goalPrev.Normalize();
                return goalPrev;
            }
            goalPrev = dir;
            return dir;
        }

        /// <summary>Direction to the portal out of this component, re-queried every 0.4 s.</summary>
        bool PortalDir(out Vector3 dir)
        {
            dir = Vector3.zero;
            portalT -= Time.deltaTime;
            if (portalT <= 0f)
            {
                // The low two bits of netId add 0 to 0.09 s, spreading the queries of different
                // enemies over different frames. Example: netId 6 gives 6 & 3 = 2, so 0.46 s.
                portalT = 0.4f + (netId & 3) * 0.03f;
                portalOk = HeroField.Portal(Pos, navSize, out portalAt, out float m);
                if (portalOk) { navPathM = m; navPathAt = Time.time; }
            }
            if (!portalOk) return false;
            // The stamp is refreshed every frame a portal is held, even when the portal is not
            // requeried.
            navPathAt = Time.time;
            Vector3 d = portalAt - Pos; d.y = 0;
            float len = d.magnitude;
            if (len < 0.3f) return false; // it stands on the portal: the transfer is one carry away
            dir = d / len;
            return true;
        }

        /// <summary>Cached line test: a blocked line counts at once, a newly clear line only
        /// once it has been seen clear on two checks in a row.</summary>
        bool LosCached(Vector3 goal, float dist, NavSize s)
        {
            if (!losStaggered)
            {
                // Stagger the first check by a spawn sequence so a wave spawned in one frame
                // does not run every line test in the same frame.
                losStaggered = true;
                losT = (staggerSeq++ & 7) * 0.015f;
            }
            losT -= Time.deltaTime;
            if (losT <= 0f)
            {
                // Goals under 18 units away are rechecked every 0.12 s, and farther ones every 0.3
                // s.
                losT = dist < 18f ? 0.12f : 0.3f;
                bool raw = LineFor(Pos, goal, s, true);
                // One blocked test clears losOk at once, while a clear test counts only if losOk
                // already held or the previous raw test was clear. Example: blocked then clear
                // gives false, and a second clear gives true.
                losOk = raw && (losOk || losRaw);
                losRaw = raw;
            }
            return losOk;
        }

        /// <summary>Line test for a body: small bodies test the whole line; larger ones test the
        /// body line up to a ring around the goal, then a thin line to the goal itself.</summary>
        bool LineFor(Vector3 a, Vector3 goal, NavSize s, bool endFree)
        {
            if (s == NavSize.S) return Nav.BodyLineOpen(a, goal, s, radius, endFree);
            Vector3 gw = goal - a; gw.y = 0;
            float gd = gw.magnitude;
            // Example: radius 1 with the goal 10 away gives back = 2, so the body line runs 8
            // units to ringC and a thin S line covers the last 2. If less than 0.5 of body line
            // would remain, only the thin line is tested.
            float back = Mathf.Min(gd, radius + 1f);
            if (gd - back < 0.5f) return Nav.LineOpen(a, goal, NavSize.S, false, endFree);
            Vector3 ringC = goal - gw * (back / gd);
            return Nav.BodyLineOpen(a, ringC, s, radius, false)
                   && Nav.LineOpen(ringC, goal, NavSize.S, false, endFree);
        }

        /// <summary>Gives up the chase: walk home and hold off for a while.</summary>
        void NavGiveUp(bool seen)
        {
            st = S.Return;
            searching = false;
            // giveUpT and navGiveUpUntil share one 6 s deadline, and NavGiveUpHold reads the
            // latter.
            giveUpT = Time.time + 6f;
            navGiveUpUntil = giveUpT;
            unreachT = 0;
            navStall = 0; navPdPrev = -1f;
            ringKind = 0;
            hasPost = false;
            if (seen) Hud.Float(Pos + Vector3.up * (height + 0.5f), "?", Art.Hex("ffe08a"), 0.9f);
        }

        // ------------------------------------------------------------------
        void RecordCrumb()
        {
            // Within 6 units of home the trail is cleared, so crumbs only describe the way back
            // from farther out.
            if ((Pos - home).sqrMagnitude < 36f) { crumbN = 0; crumbFrom = Pos; return; }
            // New crumbs are at least 2.5 units apart.
            if ((Pos - crumbFrom).sqrMagnitude < 2.5f * 2.5f) return;
            crumbFrom = Pos;
            if (crumbs == null) crumbs = new Vector2[CrumbCap];
            // A full array is compacted before the new crumb is written.
            if (crumbN >= crumbs.Length) CompactCrumbs();
            crumbs[crumbN++] = new Vector2(Pos.x, Pos.z);
        }

        void CompactCrumbs()
        {
            // Keeps the first and last crumbs and drops each middle crumb whose neighbours, the
            // last kept crumb and the next one, are joined by an open line. Example: A, B, C with
            // A to C open leaves A, C.
            int w = 1;
            for (int i = 1; i < crumbN - 1; i++)
            {
                Vector2 a = crumbs[w - 1], c = crumbs[i + 1];
                if (!Nav.LineOpen(new Vector3(a.x, 0, a.y), new Vector3(c.x, 0, c.y), navSize, false, true))
                    crumbs[w++] = crumbs[i];
            }
            crumbs[w++] = crumbs[crumbN - 1];
            crumbN = w;
            // If too few crumbs were dropped to leave room, the oldest quarter of the array,
            // crumbs.Length / 4 entries, is shifted out.
            if (crumbN >= crumbs.Length) // cap: drop the oldest quarter
            {
                int drop = crumbs.Length / 4;
                for (int i = drop; i < crumbN; i++) crumbs[i - drop] = crumbs[i];
                crumbN -= drop;
            }
        }

        /// <summary>
        /// Crumbs store only x and z, so the enemy's current height is reused.
        /// </summary>
        Vector3 Crumb(int k) => new Vector3(crumbs[k].x, Pos.y, crumbs[k].y);

        Vector3 ReturnGoal(Vector3 desired)
        {
            Vector3 toHome = home - Pos; toHome.y = 0;
            float d = toHome.magnitude;
            if (d < 1f) return desired; // arrived: the FSM hands over to its idle stroll
            // mag keeps the result at least 0.05 long, so even a zero desired still moves the
            // enemy home.
            float mag = Mathf.Max(0.05f, desired.magnitude);
            // Heading into a safe zone: leave the move as it is.
            if (World.InSafeZone(Pos + toHome / d * Mathf.Min(6f, d))) return desired;
            homeLosT -= Time.deltaTime;
            if (homeLosT <= 0f)
            {
                homeLosT = 0.25f;
                // The line home is rechecked only every 0.25 s and cached in homeLos between
                // checks.
                homeLos = LineFor(Pos, home, navSize, true);
            }
            if (homeLos) { crumbN = 0; return toHome / d * mag; } // post in sight: straight there
            if (crumbN > 0)
            {
                // Cheap line test: probe ONE crumb per enemy per frame (round-robin) and
                // skip everything behind an open one.
                crumbProbe = (crumbProbe + 1) & 0xffff;
                int k = crumbProbe % crumbN;
                // Crumbs run from oldest near home to newest near the chase. If crumb k is in open
                // line and is not the newest, the later crumbs are dropped. Example: with 8 crumbs
                // and crumb 2 visible, crumbN becomes 3 and the enemy heads straight for crumb 2.
                if (k < crumbN - 1 && Nav.LineOpen(Pos, Crumb(k), navSize, false, true)) crumbN = k + 1;
                while (crumbN > 0)
                {
                    Vector3 next = Crumb(crumbN - 1) - Pos; next.y = 0;
                    // The newest remaining crumb is the target until the enemy is within 1 unit of
                    // it, then the next older one takes over.
                    if (next.sqrMagnitude > 1f) return next.normalized * mag;
                    crumbN--; // walked up to it
                }
            }
            // No usable crumb: the pack's own field leads its members home.
            if (PackFields.Dir(pack != null ? pack.center : home, Pos, out Vector3 f))
                return f * mag;
            return desired;
        }

        /// <summary>
        /// Builds 16 flat unit vectors 22.5° apart, starting along +x, so slot 4 points along +z.
        /// </summary>
        static Vector3[] MakeSlots()
        {
            var s = new Vector3[16];
            for (int i = 0; i < 16; i++)
            {
                float a = i * 22.5f * Mathf.Deg2Rad;
                s[i] = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
            }
            return s;
        }
    }
}
