/*
 * Steers an enemy around the hero with the nav grid and runs the rift kinds' fights.
 * NavPostDesired keeps or drops a firing post near the hero, calls PickPost under an AttackRing
 * budget, and returns a steering vector plus the navPostMul multiplier. Several helpers trim
 * leaps, lunges, burrowing and fleeing to open ground. The rift section builds its stats from a
 * per-map table scaled by live config, and RiftChase dispatches each kind to its attacks. Each
 * attack calls BeginAttack before reading lockDir, and its telegraph callback deals the damage and
 * puts the body into Recover.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
    public partial class Enemy : Unit {
        // ==================== NAVIGATION ====================
        private bool NavPostDesired(Player target, float dist, float near, float far, out Vector3 desired) {
            // Returns true with desired set when it steers: straight at the hero when there is no
            // line of fire, around the post once standing on it, or toward the post otherwise.
            // Returns false when navigation or posts are off, there is no agent, this body is off
            // the grid, or no post is held. navPostMul goes back to 1 on every call, so only the
            // branches below change it.
            desired = Vector3.zero;
            navPostMul = 1f;
            if (!target || !Nav.On || !Nav.Posts || !NavAgent || Nav.Index(Pos) < 0) return false;
            float now = Time.time;
            Vector3 hp = target.Pos;
            // Line of fire is re-cast on a short clock, or at once when the hero has moved more
            // than a metre since the last cast.
            fireLosT -= Time.deltaTime;
            // With the 0.15 s clock a still hero is re-cast about seven times a second; a hero who
            // moved over 1 m (sqrMagnitude 1) forces a cast that frame.
            if (fireLosT <= 0f || (hp - fireHero).sqrMagnitude > 1f) {
                fireLosT = 0.15f;
                fireHero = hp;
                fireLos = Nav.LineOpen(Pos, hp, NavSize.S, !World.MaskBlocksShots, true);
            }
            if (!fireLos) {
                // No line to the hero: drop the post and close in directly.
                hasPost = false;
                onPost = false;
                // Closer than near the multiplier is 10/9 (about 1.11); at or beyond near it is
                // 4/3 (about 1.33).
                navPostMul = dist < near ? 10f / 9f : 4f / 3f;
                desired = hp - Pos;
                HeroField.Use(navSize);
                return true;
            }
            // While the retry clock runs the post is kept unchecked; otherwise a recent post near the
            // hero's old spot, with the hero still inside the band, is kept while its line stays open.
            bool hold = hasPost && now < postRetryAt;
            // Worked band: near 6, far 10, attackRange 8 keeps the post for hero distances from
            // 5.1 to 10.75 m. The post must also be under 4 s old, and the hero within 3 m (9
            // squared) of where he stood when it was picked.
            bool keep = hold || hasPost && now - postAt < 4f
                && (hp - postHero).sqrMagnitude < 9f && dist >= near * 0.85f
                && dist <= Mathf.Max(far, attackRange) + 0.75f;
            if (keep && !hold) {
                // Between the 0.3 s re-casts, keep carries the age, distance and band test alone;
                // only the re-cast can turn it off.
                postLosT -= Time.deltaTime;
                if (postLosT <= 0f) {
                    postLosT = 0.3f;
                    keep = Nav.LineOpen(postPos, hp, NavSize.S, !World.MaskBlocksShots, true);
                }
            }
            // The search runs only after the retry time and only when AttackRing grants a share of
            // its post budget; a refused budget falls through to the check below.
            if (!keep && now >= postRetryAt && AttackRing.TakePostBudget()) {
                Vector3 priorPost = postPos;
                bool wasPost = hasPost;
                hasPost = PickPost(hp, near, far);
                // postAt, postHero and the post line clock restart even when the pick fails, so a
                // later success starts with a fresh 4 s age.
                postAt = now;
                postHero = hp;
                postLosT = 0.3f;
                // A failed pick waits a little longer, staggered by netId, before the search runs again.
                postRetryAt = now + (hasPost ? 0.4f : 0.5f + (netId & 7) * 0.05f);
                // A new or moved post has to be walked to again.
                if (hasPost && (!wasPost || (postPos - priorPost).sqrMagnitude > 1f)) onPost = false;
            }
            else if (!keep && hasPost && !Nav.LineOpen(postPos, hp, NavSize.S, !World.MaskBlocksShots, true)) {
                // Reached when the post was not kept and no search ran; a held post whose line to
                // the hero is shut is dropped at once, while one with an open line lasts until the
                // next search.
                hasPost = false;
            }
            if (!hasPost) {
                onPost = false;
                return false;
            }
            // Uses flat distance only, so a height gap between body and post does not keep it from
            // arriving.
            Vector3 to = postPos - Pos;
            to.y = 0f;
            float axx = to.sqrMagnitude;
            // Hysteresis: onPost turns on within 0.8 m (0.64 squared) and off beyond 2.6 m; in
            // between it keeps last frame's value, so the body does not flip at one edge.
            if (axx < 0.64f)
                onPost = true;
            else if (axx > 2.6f * 2.6f)
                onPost = false;
            if (onPost) {
                Vector3 look = hp - Pos;
                look.y = 0f;
                // When the hero stands on this body, the look vector falls to near zero and the
                // current facing is used instead.
                Vector3 aim = look.sqrMagnitude > 1e-4f ? look.normalized : base.transform.forward;
                // Outside the no-sway cases, a sideways offset along Cross(up, aim) swings as a
                // sine of period about 4.8 s (2π/1.3), phased by netId so neighbours sway out of
                // step.
                desired = postTemporary || IsLode && def.arch == Archetype.Support
                    ? to
                    : Vector3.Cross(Vector3.up, aim) * Mathf.Sin(Time.time * 1.3f + netId * 0.7f) + to;
                // navPostMul ramps from 0.12 at 0.8 m to 1 at 2.0 m from the post; at 1.4 m, (1.4
                // - 0.8) / 1.2 = 0.5 gives 0.56.
                if (IsLode || def.arch != Archetype.Support && kind != EnemyKind.MimicSage) {
                    navPostMul = Mathf.Lerp(0.12f, 1f,
                        Mathf.Clamp01((Mathf.Sqrt(axx) - 0.8f) / 1.2f));
                    FaceFlat(aim, Time.deltaTime);
                }
                return true;
            }
            // Away from the post, SeekPoint's result for the post, flattened, becomes the steering
            // vector.
            Vector3 fp = SeekPoint(postPos);
            fp.y = 0f;
            desired = fp;
            return true;
        }
        private bool PickPost(Vector3 hp, float near, float far) {
            // Worked: near 6, far 10 gives want 7.6, so the three rings sit at 6.4, 7.6 and 8.8 m
            // from the hero.
            float want = near + (far - near) * 0.4f;
            Vector3 ayx = Pos - hp;
            ayx.y = 0f;
            // ang0 is this body's present bearing from the hero, in degrees on the XZ plane, so
            // sweep measures how far round the hero a spot lies.
            float ang0 = Mathf.Atan2(ayx.z, ayx.x) * Mathf.Rad2Deg;
            NavSize size = navSize;
            // Radius 0.75 gives CeilToInt(7.5) = 8, compared with Nav.Need for the size, then 10
            // is added to the larger.
            int need = Mathf.Max((int)Nav.Need(size), Mathf.CeilToInt(radius * 10f)) + 10;
            bool shot = !World.MaskBlocksShots;
            bool open = HeroField.Has(size) && !float.IsInfinity(HeroField.PathMPeek(Pos, size));
            int nPosts = 0;
            // Other bodies' posts within 30 m of the hero (900 squared) are collected, up to
            // postsTmp's length, so this pick can avoid stacking on them.
            for (int i = 0; i < Active.Count && nPosts < postsTmp.Length; i++) {
                Enemy p = Active[i];
                if (!p || p == this || !p.hasPost || p.puppet) continue;
                if ((p.postPos - hp).sqrMagnitude < 900f) postsTmp[nPosts++] = p.postPos;
            }
            // Live bodies near the hero, as circles a candidate spot should stay out of.
            int nBodies = 0;
            for (int i = 0; i < Active.Count && nBodies < bodiesTmp.Length; i++) {
                Enemy q = Active[i];
                if (!q || q == this || q.dead || q.puppet || q.isProp) continue;
                Vector3 qp = q.Pos;
                if ((qp - hp).sqrMagnitude >= (far + 4f) * (far + 4f)) continue;
                // Each body is packed as x, z and an exclusion radius of both bodies' radii plus
                // 0.8 m.
                bodiesTmp[nBodies++] = new Vector4(qp.x, qp.z, q.radius + radius + 0.8f);
            }
            // A recently blocked spot, postBlock, is penalised until postBlockUntil.
            bool blocked = Time.time < postBlockUntil;
            float best = float.NegativeInfinity;
            Vector3 bestP = Vector3.zero;
            bool found = false;
            // Sixteen bearings around the hero, three radii each; nearer to the current bearing and
            // to this body scores higher, crowded or blocked spots score lower.
            for (int i = 0; i < 16; i++) {
                // i below 8 gives offsets 0 to +157.5°, and the rest give -180 to -22.5°, so all
                // sixteen steps of 22.5° cover the full circle once.
                float deg = ang0 + (i < 8 ? i : i - 16) * 22.5f;
                float rad = deg * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(rad), 0f, Mathf.Sin(rad));
                float sweep = Mathf.Abs(Mathf.DeltaAngle(ang0, deg));
                bool exposed = AttackRing.BehindMelee(deg);
                for (int j = -1; j <= 1; j++) {
                    Vector3 c = hp + dir * (want + j * 1.20f);
                    c.y = 0f;
                    int i1 = Nav.Index(c);
                    if (i1 < 0 || !Nav.Passable(i1, size, need) || World.InSafeZone(c)) continue;
                    Vector3 toP = c - Pos;
                    toP.y = 0f;
                    float dist = toP.magnitude;
                    // Worked: sweep 45° and a 4 m walk score -0.9 - 1.2 = -2.1; a bearing
                    // AttackRing reports as behind its melee adds 1.
                    float score = -0.02f * sweep - 0.3f * dist + (exposed ? 1f : 0f);
                    // Checks against best twice: before the penalty loops and again before the
                    // line casts, so the costly casts run only for a spot that could still win.
                    if (score <= best) continue;
                    for (int k = 0; k < nPosts; k++) {
                        Vector3 dp = postsTmp[k] - c;
                        dp.y = 0f;
                        // 12.25 is 3.5 m squared; the break charges at most one 3-point penalty
                        // per list, however many posts or bodies crowd the spot.
                        if (dp.sqrMagnitude < 12.25f) { score -= 3f; break; }
                    }
                    for (int j2 = 0; j2 < nBodies; j2++) {
                        float ex = bodiesTmp[j2].x - c.x, ez = bodiesTmp[j2].y - c.z;
                        if (ex * ex + ez * ez < bodiesTmp[j2].z * bodiesTmp[j2].z) { score -= 3f; break; }
                    }
                    if (blocked) {
                        Vector3 db = postBlock - c;
                        db.y = 0f;
                        if (db.sqrMagnitude < 9f) score -= 3f;
                    }
                    if (AttackRing.NearMeleeSlot(c, 2.5f)) score -= 1.5f;
                    if (score <= best) continue;
                    // The spot needs an open shot to the hero and a body-sized path from here to
                    // it.
                    if (!Nav.LineOpen(c, hp, NavSize.S, shot, true) || !Nav.BodyLineOpen(Pos, c, size, radius)) continue;
                    bool wide = true;
                    // Samples the walk at 25, 50 and 75 percent.
                    for (int k = 1; k <= 3 && wide; k++)
                        if (!Nav.LineOpen(Vector3.Lerp(Pos, c, k * 0.25f), hp, NavSize.S, shot, true))
                            wide = false;
                    if (!wide) continue;   // the walk there must keep its line to the hero
                    best = score;
                    bestP = c;
                    found = true;
                }
            }
            postTemporary = false;
            // If no ring spot passes, the body's own place becomes a temporary post when it is
            // within far + 0.5 m of the hero and has clearance of at least max(1, radius);
            // NavPostDesired then drops the sway.
            if (!found && ayx.sqrMagnitude <= (far + 0.5f) * (far + 0.5f)
                && Nav.ClearanceM(Pos) >= Mathf.Max(1f, radius)) {
                bestP = Pos;
                found = true;
                postTemporary = true;
            }
            // postPos changes only on success, so after a failure it still holds the old spot.
            if (found) {
                postPos = bestP;
            }
            return found;
        }
        // Keeps a backward leap on open ground: the given heading if it is open, else the wider
        // side, else no room.
        private bool LeapRoom(ref Vector3 back) {
            // Off the grid, and for a near-zero heading, it answers true and leaves back as it
            // was.
            if (Nav.Index(Pos) < 0) return true;
            Vector3 dec = back;
            dec.y = 0f;
            if (dec.sqrMagnitude < 1e-4f) return true;
            float dm = dec.magnitude;
            dec /= dm;
            // The heading counts as open with at least 3 of the 4 probed metres clear.
            if (Nav.OpenLength(Pos, dec, 4f, NavSize.S) >= 3f) return true;
            Vector3 side = Vector3.Cross(Vector3.up, dec);
            float go = Nav.OpenLength(Pos, side, 4f, NavSize.S);
            float no = Nav.OpenLength(Pos, -side, 4f, NavSize.S);
            if (Mathf.Max(go, no) < 3f) return false;
            // Cross(up, dec) is the right-hand side; ties go there. The original length dm is
            // kept.
            back = (go >= no ? side : -side) * dm;
            return true;
        }
        private float LungeLenNav() {
            // Worked with LungeLen 5: an open length of 0.8 is raised to 1.5, and 3.2 stays 3.2.
            // The result is also stored for LungeLenUsed.
            lungeLenNow = LungeLen;
            if (Nav.SafeOn && Nav.Index(Pos) >= 0)
                lungeLenNow = Mathf.Clamp(Nav.OpenLength(Pos, lockDir, LungeLen, NavSize.S),
                    Mathf.Min(1.5f, LungeLen), LungeLen);
            return lungeLenNow;
        }
        /// <summary>
        /// Falls back to the full LungeLen when safe navigation is off or no clipped length has
        /// been stored yet.
        /// </summary>
        private float LungeLenUsed => Nav.SafeOn && lungeLenNow > 0f ? lungeLenNow : LungeLen;
        // The heading it surfaces on: the hero field's descent when its straight line is blocked,
        // the straight line when the hero is visible.
        private Vector3 BurrowDir(Player target, Vector3 to) {
            Vector3 dir = to.normalized;
            // Off the grid, with the hero in view, or when the hero field gives no descent, the
            // straight heading is returned.
            if (!Nav.On || Nav.Index(Pos) < 0) return dir;
            if (LosCached(target.Pos, to.magnitude, NavSize.S)) return dir;
            Vector3 hd;
            float hdLen;
            if (!HeroField.Dir(Pos, NavSize.S, out hd, out hdLen)) return dir;
            return hd;
        }
        // False while it is still deferring; after three seconds of deferral it stays down.
        private bool BurrowMayErupt(Player target, float dist) {
            // Surfacing is allowed at once with safe navigation off, off the grid, or within 1.2 m
            // of the hero.
            if (!Nav.SafeOn || Nav.Index(Pos) < 0 || dist < 1.2f) return true;
            float hp = dist;
            // Path distance through the hero field replaces straight distance when it is finite.
            if (Nav.On) {
                float p = HeroField.PathMPeek(Pos, NavSize.S);
                if (!float.IsInfinity(p)) hp = p;
            }
            if (hp <= 6f && Nav.LineOpen(Pos, target.Pos, NavSize.S, false, true)) {
                burrowExtra = 0f;
                return true;
            }
            // Each deferring call adds 0.5 to burrowExtra and burrowT. The seventh call in a row
            // finds burrowExtra at 3, resets it, calls Surface(false, true) itself and still
            // returns false.
            if (burrowExtra < 3f) { burrowExtra += 0.5f; burrowT += 0.5f; return false; }
            burrowExtra = 0f;
            Surface(false, true);
            return false;
        }
        // When the straight retreat from the hero is blocked, turns to the open heading that gains
        // the most path distance from him.
        private Vector3 FleeUphill(Vector3 desired, Vector3 danger) {
            Player target = Player.I;
            // Acts only when the danger point is the hero's own position, within 0.1 m.
            if (!target || !NavAgent || (danger - target.Pos).sqrMagnitude > 0.01f || Nav.Index(Pos) < 0) return desired;
            Vector3 dir = desired;
            dir.y = 0f;
            if (dir.sqrMagnitude < 1e-4f) return desired;
            dir.Normalize();
            // A straight retreat with 4 m clear is returned unchanged.
            if (Nav.LineOpen(Pos, Pos + dir * 4f, navSize, false))
                return desired;
            float here = HeroField.PathM(Pos, NavSize.S);
            if (float.IsInfinity(here)) return desired;
            int pick = -1;
            float pickAlign = float.NegativeInfinity;
            // Score is the path distance gained 3 m out plus half the alignment with the intended
            // retreat. A 2 m gain at right angles scores 2, so a 1.8 m gain straight ahead scores
            // 2.3 and wins.
            for (int i = 0; i < 16; i++) {
                Vector3 dir2 = slotDir[i];
                if (!Nav.LineOpen(Pos, Pos + dir2 * 2f, navSize, false)) continue;
                float y = HeroField.PathM(Pos + dir2 * 3f, NavSize.S);
                if (float.IsInfinity(y)) continue;
                float score = y - here + 0.5f * Vector3.Dot(dir2, dir);
                if (score > pickAlign) { pickAlign = score; pick = i; }
            }
            // The chosen slot direction takes the original vector's length.
            if (pick >= 0) return slotDir[pick] * desired.magnitude;
            return desired;
        }
        /// <summary>Melee that is allowed to fill a slot.</summary>
        internal bool NavRingConsumer(Vector3 hp, out float dist) {
            dist = 0f;
            // Excludes rare bodies, bosses, totems, ranged roles and any reach over 4.5 m, then
            // allows only the chase, windup, recover and lunge states.
            if (dead || !NavAgent || rare || isBoss || def.arch == Archetype.Totem || RangedRole || attackRange > 4.5f) return false;
            if (st != S.Chase && st != S.Windup && st != S.Recover && st != S.Lunge) return false;
            Vector3 q = Pos - hp;
            q.y = 0f;
            dist = q.magnitude;
            // dist is a flat distance and is filled in even when over the 14 m limit.
            return dist <= 14f;
        }
        internal bool NavSwinging => st == S.Windup || st == S.Lunge;
        /// <summary>
        /// The slot radius sits 0.6 m beyond attack reach.
        /// </summary>
        internal float NavRingRadius => attackRange + 0.6f;

        // ==================== QA STATE INTERPRETATION ====================
        // Observations only -- nothing here feeds back into enemy behavior.
        internal int QaStateCode => (int)st;
        internal bool QaRanged => RangedRole;
        internal float QaPathM { get {
            // A path length older than 0.6 s reads as -1.
            return Time.time - navPathAt < 0.6f ? navPathM : -1f;   // -1 = none
        } }
        /// <summary>Navigation stall seconds.</summary>
        internal float QaStall => navStall;
        /// <summary>Unreachable-timeout seconds accrued (0 when reachable).</summary>
        internal float QaUnreach => unreachT;
        /// <summary>A guard near its living protectee, or a Gimbal standing at this tick's guard point.</summary>
        internal bool QaGuarding => (kind == EnemyKind.Combguard && protectee && !protectee.dead
            && (protectee.Pos - Pos).sqrMagnitude < 144f)
            || (kind == EnemyKind.Gimbal && guardPointFrame >= Time.frameCount - 1
            && (seekAt - Pos).sqrMagnitude <= 6.25f);
        /// <summary>Lodestones holding still for a cast window.</summary>
        internal bool QaDesignHold => IsLode && ((kind == EnemyKind.Anchorite && Time.time < lodeAnchor)
            || (kind == EnemyKind.PlumbAcolyte && Time.time < lodeUntil));
        /// <summary>This frame's chase/seek point: true only on the tick that wrote it.</summary>
        internal bool QaWalkPoint(out Vector3 point) {
            // The corner is reported while seekRoute is set, otherwise the seek point; the bool
            // holds only for chasing on this frame or the one before.
            point = seekRoute ? seekCorner : seekAt;
            return st == S.Chase && seekFrame >= Time.frameCount - 1;
        }
        /// <summary>
        /// 0 whenever the body is not walling.
        /// </summary>
        internal int QaWallSide => walling ? wallSide : 0;

        #region QA_NAV_CONSOLE
        // Calls compile out unless DRARIRA_QA or UNITY_EDITOR is defined.
        [System.Diagnostics.Conditional("DRARIRA_QA")]
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void NavQaPre() { }
        [System.Diagnostics.Conditional("DRARIRA_QA")]
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private void NavQaMove(Vector3 before, Vector3 wanted) { }
        #endregion

        #region QA_XP_ORIGIN
        /// Whether this body counts as a source for party XP.
        internal bool PartyXpSourceAllowed32 {
            get {
                // Needs a nonzero netId and positive xpValue, and excludes personal-loot sources,
                // illusions, self-destructers, bosses, shards, totems and any soul mode.
                return netId != 0 && xpValue > 0
                    && !PersonalLootSource && !illusion && !selfDestruct && !isBoss
                    && soulMode == SoulMode.None && kind != EnemyKind.Shard
                    && kind != EnemyKind.Totem;
            }
        }
        internal string PartyXpIdentity32 {
            // Puppets give null unless they share the activity identity.
            get { return (puppet && !activitySharedIdentity) ? null : activityInstance; }
        }

        #endregion

        #region OPEN_TRUNK_MOUTHS
        // ==================== RIFT BESTIARY ====================

        /// <summary>Rift kinds occupy one contiguous block of EnemyKind.</summary>
        public static bool IsRiftKind(EnemyKind k) {
            // Relies on enum order: any kind declared between RiftBastion and RiftExecutioner
            // counts as rift.
            return k >= EnemyKind.RiftBastion && k <= EnemyKind.RiftExecutioner;
        }
        public bool IsRift => IsRiftKind(kind);
        private RiftRig RiftBody => crig as RiftRig;
        private int RiftTier => RiftArt.TierOf(level);

        private static bool RiftDef(EnemyKind k, out EnemyDef d) {
            d = default(EnemyDef);
            if (!IsRiftKind(k)) return false;
            // The map index is clamped to RiftBase's rows; columns 0 to 2 feed Maw and Herald, and
            // columns 3 to 5 feed Bastion and Executioner.
            int m = Mathf.Clamp((int)World.Map, 0, RiftBase.GetLength(0) - 1);
            float b = RiftBase[m, 0], db = RiftBase[m, 1], xb = RiftBase[m, 2];
            float bossHp = RiftBase[m, 3], bossDmg = RiftBase[m, 4], bossXp = RiftBase[m, 5];
            // Each live multiplier defaults to 1, with the bounds given in the call.
            float hp = LiveConfig.F("rift.hp", 1f, 0.3f, 3f), dm = LiveConfig.F("rift.dmg", 1f, 0.3f, 3f),
                  xm = LiveConfig.F("rift.xp", 1f, 0.3f, 4f);
            switch (k) {
                case EnemyKind.RiftBastion:   d = new EnemyDef { name = "Split Bastion", arch = Archetype.Slam, hp = bossHp * 1.0f * hp, dmg = bossDmg * 0.9f * dm, speed = 3.0f, range = 3.0f, xp = bossXp * 1.05f * xm, radius = 0.95f, height = 2.9f, aggro = 13f, element = Element.Arcane };   break;
                case EnemyKind.RiftMaw:       d = new EnemyDef { name = "Prism Maw", arch = Archetype.Lunge, hp = b * 0.85f * hp, dmg = db * 0.95f * dm, speed = 7.2f, range = 2.1f, xp = xb * 0.9f * xm, radius = 0.75f, height = 1.65f, aggro = 15f, element = Element.Arcane }; break;
                case EnemyKind.RiftHerald:    d = new EnemyDef { name = "Herald of Weight", arch = Archetype.Support, hp = b * 1.3f * hp, dmg = db * 1.0f * dm, speed = 3.8f, range = 9.0f, xp = xb * 1.3f * xm, radius = 0.85f, height = 3.1f, aggro = 15f, element = Element.Arcane }; break;
                case EnemyKind.RiftExecutioner: d = new EnemyDef { name = "Rift Executioner", arch = Archetype.Slam, hp = bossHp * 1.4f * hp, dmg = bossDmg * 1.05f * dm, speed = 3.6f, range = 3.4f, xp = bossXp * 1.5f * xm, radius = 1.1f, height = 3.6f, aggro = 15f, element = Element.Arcane }; break;
                default: return false;
            }
            return true;
        }

        /// <summary>
        /// Always succeeds; the rig is built at the given scale and this body's level.
        /// </summary>
        private bool RiftVisual(float scale) { crig = RiftRig.Build(visual, kind, scale, level); return true; }

        /// <summary>
        /// While busy it zeroes the animation and reports the frame handled.
        /// </summary>
        private bool RiftHold(float dt) { if (!busy) return false; SetAnim(0f); return true; }

        private void RiftChase(Player target, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
            // riftCd ticks down every call, whatever the kind.
            riftCd -= dt;
            switch (kind) {
                case EnemyKind.RiftBastion:
                    // Beyond 6.5 m, or before a heading exists, the heading snaps to the facing;
                    // inside, it turns at rift.turn degrees a second, 1.9° in a 0.02 s frame at
                    // the default 95.
                    if (dist > 6.5f || !riftHeadingSet) { riftHeading = Flat(base.transform.forward); riftHeadingSet = true; }
                    if (dist <= 6.5f) {
                        float slerp = LiveConfig.F("rift.turn", 95f, RmSeen, 360f) * Mathf.Deg2Rad * dt;
                        riftHeading = Vector3.RotateTowards(riftHeading, Flat(to), slerp, 0f);
                        riftHeading.y = 0f;
                        float rawErr = Vector3.Angle(riftHeading, Flat(to));
                        bool closeForBath = dist <= attackRange + target.radius + 0.4f;
                        // Strikes only when the cooldown is ready, the hero is within reach plus
                        // 0.4 m, the heading is within 35° of him, and a token is held. Odd steps
                        // split if the heavy slot is free, otherwise bash; the step advances
                        // either way.
                        if (atkCd <= 0f && closeForBath && rawErr < 35f && BeyondToken()) {
                            if (riftStep % 2 == 1 && AttackTokens.HeavyFree(this)) BastionSplit(target);
                            else BastionBash(target);
                            riftStep++; return;
                        }
                        // Inside range the pace is 0.3; beyond it, range 3 and distance 4 give (4
                        // - 3) / 2 = 0.5, up to 1.
                        float rs = dist < attackRange ? 0.3f : Mathf.Clamp((dist - attackRange) / 2f, 0.3f, 1f);
                        desired = riftHeading * rs; spdMul = rs; break;
                    }
                    desired = Approach(to, dist, attackRange, dt, ref spdMul); break;
                case EnemyKind.RiftMaw: {
                    // The lunge lure needs a ready rift cooldown and a distance between 3.4 and
                    // 8.5 m; otherwise it bites within reach.
                    bool luring = riftCd <= 0f && dist > 3.4f && dist < 8.5f;
                    bool biteInRange = dist <= attackRange + target.radius;
                    if (atkCd <= 0f && (luring || biteInRange) && BeyondToken()) {
                        if (luring) MawLunge(target, dist);
                        else MawBite(target);
                    } else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    break;
                }
                case EnemyKind.RiftHerald: {
                    // A pulse needs a ready rift cooldown, the hero within 7 m and the heavy slot;
                    // without an attack the Herald kites in a 4.5 to 7.5 m band.
                    bool pulse = riftCd <= 0f && dist < 7f && AttackTokens.HeavyFree(this);
                    if (atkCd <= 0f && (pulse || dist <= attackRange) && BeyondToken()) {
                        if (pulse) HeraldPulse(target); else HeraldSlab(target);
                    } else desired = Kite(to, dist, 4.5f, 7.5f, dt, ref spdMul);
                    break;
                }
                case EnemyKind.RiftExecutioner: {
                    bool chopping = dist <= attackRange + target.radius;
                    bool guillotine = riftCd <= 0f && dist > 2.4f && dist < 9.5f && AttackTokens.HeavyFree(this);
                    if (atkCd <= 0f && (guillotine || chopping) && BeyondToken()) {
                        // With both options open, the guillotine falls on every third step
                        // (riftStep % 3 == 2); out of chop reach it always takes the guillotine.
                        if (guillotine && (!chopping || riftStep % 3 == 2)) ExecGuillotine(target);
                        else ExecCleave(target);
                        riftStep++;
                    } else desired = Approach(to, dist, attackRange, dt, ref spdMul);
                    break;
                }
            }
        }
        private void RiftOpening(float seconds) {
            // riftMsgT is shared with the shield text, so one 1.6 s gap throttles both messages.
            riftOpenT = seconds;
            if (Time.time > riftMsgT) {
                riftMsgT = Time.time + 1.6f;
                Hud.Float(Pos + Vector3.up * (height + 0.4f), "OPENING!", Art.Hex("e8dcc0"), 0.8f);
            }
        }

        private void BastionBash(Player target) {
            riftAct = 1;
            // A near-zero rift heading falls back to the direct line to the hero.
            BeginAttack(riftHeading.sqrMagnitude > 0.01f ? riftHeading : target.Pos - Pos);
            // Origin and direction are captured before the telegraph, so the delayed hit lands
            // where it was aimed even if the body moves.
            Vector3 o = Pos, d = lockDir;
            tg = Telegraph.Rect(o, d, 3.4f, 2.6f, 0.75f, TgColor, () => {
                ImpactFlash.Spawn(o + d * 1.8f + Vector3.up * 1.1f, Art.Hex("e8dcc0"), 1.2f, 0.1f, true);
                Fx.Dust(o + d * 1.6f, 8, 3f, Game.CurrentMapDust);
                Combat.Rect(o, d, 3.4f, 2.6f, Team.Enemy,
                    u => DealDamage(u, dmg * 1.05f, d, 9f));
                Snd("block", 0.7f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
        }
        private void BastionSplit(Player target) {
            riftAct = 2;
            BeginAttack(riftHeading.sqrMagnitude > 0.01f ? riftHeading : target.Pos - Pos);
            // Holds the heavy slot for 1.05, matching the circle's telegraph time.
            AttackTokens.TakeHeavy(this, 1.05f);
            Vector3 o = Pos, d = lockDir;
            Vector3 c = o + d * 2.3f; c.y = 0f;
            // From rift tier 2 up, the split also opens a fissure along the same direction.
            bool fissure = RiftTier >= 2;
            tg = Telegraph.Circle(c, 2.0f, 1.05f, TgColor, () => {
                ImpactFlash.Spawn(c + Vector3.up * 0.6f, RiftArt.Violet, 1.8f, 0.14f, true);
                RingWave.Spawn(c, RiftArt.Violet, 3.0f, 0.34f, 0.36f, 0.30f);
                Fx.Dust(c, 14, 4.5f, Game.CurrentMapDust);
                Combat.Circle(c, 2.0f, Team.Enemy, u => DealDamage(u, dmg * 1.4f, u.Pos - c, 7f, 0.25f));
                Snd("heavy", 0.9f, 0.08f);
                PixelCamera.Shake(0.22f);
                if (fissure) {
                    float flen = 6f;
                    // The fissure is clipped to open nav length, but never below 1 m.
                    if (Nav.SafeOn) flen = Mathf.Max(1f, Mathf.Min(flen, Nav.OpenLength(c, d, flen, NavSize.S)));
                    Vector3 fc = c, fd = d;
                    Telegraph.Rect(fc, fd, flen, 1.3f, 0.55f, TgColor, () => {
                        for (int f = 1; f <= 3; f++) Fx.Burst(fc + fd * (flen * f / 3.5f) + Vector3.up * 0.3f,
                            RiftArt.Violet, 6, 4f, 0.1f, 0.4f, 0.6f);
                        Combat.Rect(fc, fd, flen, 1.3f, Team.Enemy,
                            u => DealDamage(u, dmg * 0.8f, Vector3.Cross(Vector3.up, fd) * (Vector3.Dot(u.Pos - fc, Vector3.Cross(Vector3.up, fd)) >= 0 ? 1f : -1f), 6f));
                        Snd("boom", 0.5f, 0.08f);
                    }, this);
                }
                RiftOpening(1.3f);   // just enough to take a swing after it
                // The Recover clock starts 0.7 below the bash's zero.
                st = S.Recover; t = -0.7f;
                if (target && !target.dead)
                    Hud.Tip("riftbastion", "Split Bastion", 
                        "Its shield stops shots and halves blows from the front, and it turns slowly: get around it. When its axe sticks in the ground, it is open.",
                        "e8dcc0");
            }, this);
        }
        /// <summary>Shots coming at its front within reach end against the shield, unless it is open,
        /// stunned, staggered or knocked down.</summary>
        private void RiftStopShots() {
            // Does nothing while open, stunned, staggered or knocked down, or when no projectiles
            // exist.
            if (riftOpenT > 0f || Stunned || staggerT > 0f || knockdownT > 0f || Projectile.All.Count == 0) return;
            List<Projectile> live = Projectile.All;
            float reach = radius + 0.9f;
            Vector3 fwd = base.transform.forward;
            fwd.y = 0f;
            // Walks backward, and the bound check skips any index left past the end if the list
            // shrinks during the loop.
            for (int i = live.Count - 1; i >= 0; i--) {
                if (i >= live.Count) continue;
                Projectile p = live[i];
                // Only reflectable player shots whose owner is not a ghost are stopped.
                if (!p || p.team != Team.Player || !p.reflectable || Ghosts.Is(p.owner)) continue;
                Vector3 to = p.transform.position - Pos;
                to.y = 0f;
                // A shot counts when within radius + 0.9 m and within 62° either side of the
                // facing.
                if (to.sqrMagnitude > reach * reach || Vector3.Angle(fwd, to) > 62f) continue;
                Vector3 outw = p.vel;
                outw.y = 0f;
                if (Vector3.Dot(outw, to) > 0f) continue;   // already going the other way
                Vector3 mark = p.transform.position;
                // Both callbacks are cleared before End, so neither is still set when it runs.
                p.onEnd = null;
                p.onHit = null;
                p.End();
                ImpactFlash.Spawn(mark, RiftArt.Violet, 0.6f, 0.08f, false);
                Fx.Burst(mark, Art.Hex("e8dcc0"), 5, 3f, 0.08f, 0.3f, 0.6f);
                Snd("block", 0.4f, 0.08f);
                if (Time.time > riftMsgT) {
                    riftMsgT = Time.time + 1.6f;
                    Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHIELDED - flank it!", Art.Hex("e8dcc0"), 0.85f);
                }
            }
        }

        private void MawBite(Player target) {
            riftAct = 1;
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // The bite sweeps an 80° cone, then returns to Recover.
            tg = Telegraph.Cone(o, d, 2.7f, 80f, 0.5f, TgColor, () => {
                SlashFx.Spawn(o, d, 2.4f, 80f, Color.Lerp(RiftArt.Violet, Color.white, 0.4f), 1f, 0.12f);
                Combat.Cone(o, d, 2.7f, 80f, Team.Enemy, u => DealDamage(u, dmg * 0.9f, d, 4f));
                Snd("hit", 0.5f, 0.08f);
                st = S.Recover; t = 0f;
            }, this);
        }
        private void MawLunge(Player target, float dist) {
            // A random 4.5 to 6.5 s cooldown is set before the telegraph, so the lure stays closed
            // even during windup.
            riftCd = Random.Range(4.5f, 6.5f);
            riftAct = 2;
            BeginAttack(target.Pos - Pos);
            Vector3 o = Pos, d = lockDir;
            // Distance 5 gives 6.4 m, capped at 8.5; safe navigation then clips it to open length,
            // floored at min(1, len).
            float len = Mathf.Min(dist + 1.4f, 8.5f);
            if (Nav.SafeOn) len = Mathf.Max(Mathf.Min(1f, len), Mathf.Min(len, Nav.OpenLength(o, d, len, navSize)));
            // Inside a chain the warning shortens from 0.8 to 0.6 s; the dash itself runs as the
            // MawDash coroutine.
            tg = Telegraph.Rect(o, d, len, 1.7f, riftChain > 0 ? 0.6f : 0.8f, TgColor, () => {
                StartCoroutine(MawDash(o, d, len, 1.7f));
            }, this);
        }
        #endregion
    }
}
