/*
 * Covers an enemy's reactions to pressure and hits: fleeing and wandering, poise stagger,
 * stun-style locks, airborne launches, knockback collisions, projectile dodges, hurt feedback and
 * the tumbling corpse after death. OnHurt records the last hit's direction, knock, crit and
 * overkill, and LaunchCorpse later turns these into corpse velocity and spin that CorpseTick
 * integrates. Launch sets the airborne state that AirTick steps with the shared knockVel.
 * KnockImpacts reads the same knockVel to detect wall slams and body collisions. Stagger, Launch
 * and TimeLock each destroy tg, and Stagger and Launch also knock a Windup or Lunge into Recover.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Picks the nearest living hero (local or remote) within 20 units as the threat. It flees
        /// when that hero is closer than 14, stands still between 14 and 20, and wanders near home
        /// only when no hero is within 20 and 3 seconds have passed since the last flee.
        /// </summary>
        void FleeTick(float dt)
        {
            // A Vagrant rare that is leaving hands off to GoblinEscape and skips all flee movement
            // this frame.
            Player pl = Player.I; if (rareId==RareId.Vagrant && GoblinLeaving) { GoblinEscape(); return; }
            Vector3 dir = Vector3.zero;
            // bd starts at 20, so heroes at 20 units or farther are ignored and threat stays at
            // the origin.
            Vector3 threat = Vector3.zero; float bd = 20;
            if (pl && !pl.dead && (pl.Pos - Pos).magnitude < bd) { bd = (pl.Pos - Pos).magnitude; threat = pl.Pos; }
            foreach (var kv in Net.Remotes) { var rp = kv.Value; if (rp && !rp.dead && (rp.Pos - Pos).magnitude < bd) { bd = (rp.Pos - Pos).magnitude; threat = rp.Pos; } }
            // With no hero close, a goblin shot invents a threat 5 units behind along
            // goblinStruckDir, so Pos - threat equals goblinStruckDir * 5 and the enemy runs the
            // way it was struck. Setting bd to 5 forces the flee branch.
            if (bd >= 14 && GoblinShot) { bd = 5; threat = Pos - goblinStruckDir * 5; } float sm = 1;
            if (bd < 14)
            {
                vagrantFledAt = Time.time; dir = Pos - threat;
                if (Nav.On) dir = FleeUphill(dir, threat);
                // The chance of dt * 2 per frame is about two swerves per second, each turning the
                // flee direction by up to 70 degrees either way.
                if (Random.value < dt * 2) dir = Quaternion.Euler(0, Random.Range(-70f, 70f), 0) * dir;
            }
            else if (bd >= 20 && Time.time - vagrantFledAt > 3)
            {
                wanderT -= dt;
                if (wanderT <= 0)
                {
                    // A new wander point is chosen every 2.5 to 6 seconds, inside a 5-unit disc
                    // around home.
                    wanderT = Random.Range(2.5f, 6);
                    var o = Random.insideUnitCircle * 5f;
                    wanderTarget = home + new Vector3(o.x, 0, o.y);
                    // A rejected point falls back to the current position, which makes the enemy
                    // idle until the next pick.
                    if (World.InSafeZone(wanderTarget) || !World.Walkable(wanderTarget) || HeroWithin(wanderTarget, 20) || (Nav.SafeOn && !Nav.LineOpen(Pos, wanderTarget, navSize, false, false))) wanderTarget = Pos;
                }
                // A zero wanderTarget counts as unset. The 0.25 squared threshold is a 0.5-unit
                // arrival radius, and wandering runs at 35% speed.
                if (wanderTarget != Vector3.zero) { if ((wanderTarget - Pos).sqrMagnitude > 0.25f) { dir = wanderTarget - Pos; sm = 0.35f; } }
            }
            dir.y = 0;
            // Near-zero directions still call ApplyMove, with a zero velocity.
            ApplyMove(dir.sqrMagnitude > 0.01f ? dir.normalized * speed * sm * SpeedMul : Vector3.zero, dt);
        }

        /// <summary>
        /// Uses squared distances with a strict less-than, so a hero exactly at r does not count.
        /// </summary>
        static bool HeroWithin(Vector3 at, float r)
        {
            Player pl = Player.I; if (pl && !pl.dead && (pl.Pos - at).sqrMagnitude < r * r) return true;
            foreach (var kv in Net.Remotes) { var rp = kv.Value; if (rp && !rp.dead && (rp.Pos - at).sqrMagnitude < r * r) return true; }
            return false;
        }
        public bool WasExecuted { get { return executed; } }
        /// <summary>
        /// Poise is normalised against 90 for rares, 60 for elites and 38 otherwise. For example,
        /// 19 poise on a normal enemy gives 0.5.
        /// </summary>
        public float PoiseFrac { get { return Mathf.Clamp01(poise / (rare ? 90f : elite ? 60 : 38f)); } }
        public bool Staggered { get { return staggerT > 0 || (puppet && netCode == 7); } }
        /// <summary>
        /// Non-puppet enemies become executable below 40% health when the local player has
        /// Executioner, and below 25% otherwise. Rares never qualify.
        /// </summary>
        public bool Executable { get { return Staggered && HpFrac < ((!puppet && Player.I && Player.I.Has(Power.Executioner)) ? 0.4f : 0.25f) && !rare && !dead; } }
        /// <summary>
        /// Empties poise and starts the stagger and stun timers, with shorter ones for rares (1 and
        /// 0.8 seconds against 1.6 and 1.2). It cancels the pending tg and interrupts a windup or
        /// lunge. mine gates the hitstop and the Earthbreaker shockwave so that only the local
        /// player's staggers trigger them.
        /// </summary>
        void Stagger(bool mine = true)
        {
            poise = 0; staggerT = rare ? 1f : 1.6f; stunT = Mathf.Max(stunT, rare ? 0.8f : 1.2f);
            if (tg) Destroy(tg.gameObject);
            if (st == S.Windup || st == S.Lunge) { st = S.Recover; t = 0; }
            Hud.Float(Pos + Vector3.up * (height + 0.7f), "STAGGERED", Art.Hex("ffd34a"), 0.9f);
            ImpactFlash.Spawn(Pos + Vector3.up * height * 0.7f, Art.Hex("ffd34a"), 1.3f, 0.12f);
            Fx.Ring(Pos, Art.Hex("ffd34a"), 0.4f, 14, 4f, false, 0.1f);
            Snd("parry", 0.5f, 0.08f);
            if (mine) Juice.Hitstop(0.05f);
            // The Earthbreaker shockwave hits every unit in a 3.2-unit circle around the staggered
            // enemy except itself, pushing each one away from the centre.
            Player pl = Player.I; if (mine && pl && pl.Has(Power.Earthbreaker)) { var c = Pos; Fx.Ring(c, Art.Hex("ffd34a"), 0.8f, 22, 8f, true, 0.16f); Fx.Dust(c, 12, 4, Game.CurrentMapDust); Combat.Circle(c, 3.2f, Team.Player, u => { if (u != (Unit)this) pl.HitEnemy(u, 0.8f, u.Pos - c, 7f, Element.Physical, false, 0.03f, 0.3f, 0f, 0f, 0f, 3f, 0f, true); }); }
        }
        /// <summary>
        /// Counts both the plain settling drop and a launched corpse still more than 0.03 above the
        /// ground.
        /// </summary>
        public bool CorpseInFlight { get { return settlingCorpse || (launched && corpseY > 0.03f); } }
        void LaunchCorpse()
        {
            // These kinds never fly. Non-bosses that are not self-destructing or totems only drop
            // to the surface below them if they hang more than 0.075 above it.
            if (rare || isBoss || IsLodeKind(kind) || IsRiftKind(kind) || def.arch == Archetype.Totem || def.arch == Archetype.Burrow || selfDestruct || kind == EnemyKind.Pathwalker || (sr && sr.Jelly))
            {
                // The floor is the sampled support height when that support is walkable, and 0
                // otherwise.
                if (!isBoss && !selfDestruct && def.arch != Archetype.Totem) { var floor = SurfaceQuery.Sample(Pos); settlingFloor = floor.HasSupport && floor.Walkable ? floor.SupportHeight : 0f; if (Pos.y > settlingFloor + 0.075f) { settlingCorpse = true; corpseY = Pos.y; corpseVy = 0f; } }
                return;
            }
            // The direction falls back in order: horizontal last-hit direction, then away from the
            // player, then backward from the enemy's facing.
            var d = lastHitDir; d.y = 0;
            if (d.sqrMagnitude < 0.01f && Player.I) d = Pos - Player.I.Pos;
            d.y = 0;
            if (d.sqrMagnitude < 0.01f) d = -transform.forward;
            float over = Mathf.Clamp01(overkill / Mathf.Max(1, maxHp));
            // Example: knock 10, a crit and overkill of half maxHp give 7 + 4 + 6 = 17, which
            // clamps to 15, and elites scale that to 9. At 15 the corpse gets an upward speed of
            // 11.25 and a spin of 1050 degrees per second.
            float strength = Mathf.Clamp(lastHitKnock * 0.7f + (lastHitCrit ? 4f : 0) + over * 12f, 2.5f, 15) * (elite ? 0.6f : 1);
            corpseVel = d.normalized * strength;
            corpseVy = 3f + strength * 0.55f;
            // The spin axis is horizontal and perpendicular to the flight, so the body tumbles
            // head over heels along its path.
            spinAxis = Vector3.Cross(Vector3.up, d.normalized);
            spinSpeed = 300f + strength * 50f;
            launched = true; corpseT = 0; corpseY = transform.position.y;
            // The overkill banner needs more than 60% overkill and a player within 25 units.
            if (over > 0.6f && Player.I && (Player.I.Pos - Pos).magnitude < 25)
            {
                Hud.Float(Pos + Vector3.up * (height + 0.6f), "OVERKILL", Art.Hex("ff6a4a"), 0.8f);
                Fx.Burst(Pos + Vector3.up * height * 0.5f, Art.Hex("ffd0a0"), 16, 9, 0.14f, 0.5f, 0.6f);
            }
        }
        void Tint(Color c)
        {
            // Writes colour through a property block read from each renderer, so existing
            // per-renderer overrides survive. Children named "outline" keep their colour.
            var mrs = GetComponentsInChildren<MeshRenderer>();
            foreach (var mr in mrs)
            {
                if (!mr || mr.gameObject.name == "outline") continue;
                var mpb = new MaterialPropertyBlock(); mr.GetPropertyBlock(mpb); mpb.SetColor("_BaseColor", c); mr.SetPropertyBlock(mpb);
            }
        }

        /// <summary>
        /// Runs one of three exclusive modes in priority order: settling drop, melt, then launched
        /// flight. Both falling modes use a gravity of 32.
        /// </summary>
        void CorpseTick(float dt)
        {
            if (settlingCorpse)
            {
                corpseVy -= 32f * dt;
                corpseY = Mathf.Max(settlingFloor, corpseY + corpseVy * dt);
                Vector3 settling = transform.position; settling.y = corpseY; transform.position = settling;
                if (corpseY <= settlingFloor) { settlingCorpse = false; corpseVy = 0f; }
                return;
            }
            if (melt && visual)
            {
                corpseT += dt;
                // The melt advances in 6 discrete steps over 1.2 seconds. At 0.6 seconds s is 0.5,
                // which widens the mesh to 1.2 and halves its height. Height never drops below
                // 0.05.
                float s = Mathf.Floor(Mathf.Clamp01(corpseT / 1.2f) * 6f) / 6f;
                visual.localScale = new Vector3(1 + s * 0.4f, Mathf.Max(0.05f, 1 - s), 1 + s * 0.4f);
                if (Random.value < 0.2f) Fx.Smoke(Pos + Vector3.up * 0.2f, 1, radius, new Color(0.45f, 0.85f, 0.25f, 0.5f));
                return;
            }
            // Flight simulation stops once corpseT passes 1.4 seconds, freezing the corpse where
            // it is.
            if (!launched || corpseT > 1.4f) return;
            corpseT += dt;
            var p = transform.position; p.y = corpseY;
            Vector3 nxy;
            if (Nav.SafeOn) { bool hitX; nxy = World.Move(new Vector3(p.x, 0, p.z), corpseVel * dt, radius * 0.6f, out hitX); }
            else nxy = World.Resolve(new Vector3(p.x, 0, p.z) + corpseVel * dt, radius * 0.6f);
            // If the collision-resolved step covers less than 40% of the intended distance while
            // speed exceeds 2, it counts as a wall hit. The corpse then bounces back at 30% speed.
            if ((nxy - new Vector3(p.x, 0, p.z)).magnitude < corpseVel.magnitude * dt * 0.4f && corpseVel.sqrMagnitude > 4)
            {
                corpseVel = -corpseVel * 0.3f;
                Fx.Dust(nxy, 6, 3, Game.CurrentMapDust);
                Snd("hit", 0.25f, 0.08f);
            }
            corpseVy -= 32f * dt;
            float ny = p.y + corpseVy * dt;
            if (ny <= 0)
            {
                ny = 0;
                // A landing faster than 4 downward bounces with 32% restitution and cuts
                // horizontal speed to 55% and spin to 45%. Slower contacts stick, and friction
                // brings horizontal speed to rest at 30 units/s² and spin at 900 degrees/s².
                if (corpseVy < -4)
                {
                    Fx.Dust(nxy, 5, 2.5f, Game.CurrentMapDust);
                    Debris.Pebbles(nxy, 3 + Mathf.RoundToInt(radius * 2f), 0.5f + radius * 0.3f);
                    Foliage.Cut(nxy, radius + 0.4f, corpseVel, 360f);
                    corpseVy = -corpseVy * 0.32f;
                    corpseVel *= 0.55f;
                    spinSpeed *= 0.45f;
                }
                else
                {
                    corpseVy = 0;
                    corpseVel = Vector3.MoveTowards(corpseVel, Vector3.zero, 30 * dt);
                    spinSpeed = Mathf.MoveTowards(spinSpeed, 0, 900 * dt);
                }
            }
            corpseY = ny;
            if (ny > 0.05f) spin += spinSpeed * dt;
            else spin = Mathf.MoveTowards(spin, Mathf.Round(spin / 360) * 360, 900 * dt);
            // Snapping to 22.5-degree steps gives a stepped tumble. The same quantised angle
            // drives both the lift and the rotation, so they stay consistent.
            float q = Mathf.Floor(spin / 22.5f) * 22.5f;
            float r = q * Mathf.Deg2Rad;
            float body = Mathf.Max(0.6f, height);
            // Lifts the rotated body so that it does not sink below the ground. At 180 degrees the
            // cosine is -1, lifting it by the full body height. At 90 degrees the lift is 60% of
            // the radius.
            float foot = Mathf.Max(0, -body * Mathf.Cos(r)) + radius * 0.6f * Mathf.Abs(Mathf.Sin(r));
            transform.position = new Vector3(nxy.x, ny + foot, nxy.z);
            if (visual) visual.localRotation = Quaternion.AngleAxis(q, transform.InverseTransformDirection(spinAxis));
        }

        public bool Airborne { get { return airborne; } }
        /// <summary>
        /// Only living, non-rare, non-elite allies within 8 units react. For listed kinds there is
        /// a 35% chance to panic for 1.4 to 2.4 seconds, which also cancels tg and windups except
        /// for bombers. Wolves whose howl timer is under 2 are enraged for 4 seconds.
        /// </summary>
        void ShakeMorale()
        {
            foreach (var b in Active)
            {
                if (b == this || b.dead || b.rare || b.elite) continue;
                if ((b.Pos - Pos).sqrMagnitude > 64f) continue;
                bool magic = b.kind == EnemyKind.GoblinArcher || b.kind == EnemyKind.GoblinBomber || b.kind == EnemyKind.FireImp || b.kind == EnemyKind.Spiderling;
                bool pack = b.kind == EnemyKind.Wolf || b.kind == EnemyKind.FrostWolf;
                if (magic && b.panicT <= 0 && Random.value < 0.35f) { b.panicT = Random.Range(1.4f, 2.4f); Hud.Float(b.Pos + Vector3.up * (b.height + 0.5f), "!?", Art.Hex("ffe08a"), 0.8f); if (b.tg && b.kind != EnemyKind.GoblinBomber) Destroy(b.tg.gameObject); if (b.st == S.Windup && b.kind != EnemyKind.GoblinBomber) b.st = S.Chase; }
                else if (pack && b.howlT < 2f) { b.howlT = 4f; b.empowerT = Mathf.Max(b.empowerT, 4f); Hud.Float(b.Pos + Vector3.up * (b.height + 0.5f), "ENRAGED", Art.Hex("ff5a4a"), 0.8f); Fx.Fire(b.Pos + Vector3.up * b.height, 4, 0.3f, 1f, 0.2f); }
            }
        }

        public bool TimeLocked { get { return Time.time < timeLockUntil; } }
        public void TimeLock(float secs)
        {
            if (dead || isBoss || rare) return;
            // Overlapping locks keep whichever ends later rather than adding together.
            timeLockUntil = Mathf.Max(timeLockUntil, Time.time + secs);
            stunT = Mathf.Max(stunT, secs);
            if (tg) Destroy(tg.gameObject);
        }

        public void Surge(float secs)
        {
            // Bosses are not excluded here, unlike TimeLock and GravityLift.
            if (dead || rare || World.InSafeZone(Pos)) return;
            howlT = Mathf.Max(howlT, secs);
        }

        public void GravityLift(float vy)
        {
            if (dead || isBoss || rare || kind == EnemyKind.Totem) return;
            // zeroGUntil is set 2.2 seconds ahead, then Launch applies the upward speed.
            zeroGUntil = Time.time + 2.2f; Launch(vy);
        }

        void Launch(float vy)
        {
            // Only the first launch resets the air hit count. It starts airY just above zero so
            // that the landing check does not fire immediately.
            if (!airborne) { airborne = true; airHits = 0; airY = 0.01f; Fx.Dust(Pos, 10, 3, Game.CurrentMapDust); }
            // A repeated launch keeps the larger upward speed rather than stacking both.
            airVy = Mathf.Max(airVy, vy);
            if (tg) Destroy(tg.gameObject);
            if (st == S.Windup || st == S.Lunge) { st = S.Recover; t = 0; }
        }

        /// <summary>
        /// Returns true while still airborne and false once the enemy lands or was not in the air.
        /// Gravity of 26 acts on height while knockVel drifts the enemy horizontally at 60% and
        /// decays at 10 units/s².
        /// </summary>
        bool AirTick(float dt)
        {
            if (!airborne) return false;
            airVy -= 26f * dt;
            airY += airVy * dt;
            Vector3 ax;
            if (Nav.SafeOn) { bool _x; ax = World.Move(new Vector3(Pos.x, 0, Pos.z), knockVel * dt * 0.6f, radius, out _x); }
            else ax = World.Resolve(new Vector3(Pos.x, 0, Pos.z) + knockVel * dt * 0.6f, radius);
            knockVel = Vector3.MoveTowards(knockVel, Vector3.zero, 10f * dt);
            if (airY <= 0f)
            {
                airborne = false; airY = 0f;
                transform.position = ax;
                Fx.Dust(Pos, 12, 3.5f, Game.CurrentMapDust);
                Snd("heavy", 0.4f, 0.08f);
                // Landing stuns for at least 0.5 seconds unless the launch was a hop. Two or more
                // air hits show a combo banner.
                if (!hopping) stunT = Mathf.Max(stunT, 0.5f);
                hopping = false;
                if (airHits >= 2) Hud.Float(Pos + Vector3.up * (height + 0.6f), "AIR COMBO x" + airHits, Art.Hex("8ff3ff"), 0.9f);
                if (visual) visual.localRotation = Quaternion.identity;
                return false;
            }
            transform.position = new Vector3(ax.x, airY, ax.z);
            // Tilts the body in 4.5-degree steps every 0.1 seconds, starting from -25 degrees.
            if (visual && !hopping) visual.localRotation = Quaternion.Euler(Mathf.Floor(Time.time * 10) * 30 * 0.15f - 25, 0, 0);
            stunT = Mathf.Max(stunT, 0.1f);
            return true;
        }

        /// <summary>
        /// Turns fast knockback into impacts, with at most one per cooldown. The threshold is speed
        /// 9 normally and 4 during a lode swing, which needs an owned enemy hit by the live player
        /// within the last 1.2 seconds. Bosses never impact.
        /// </summary>
        void KnockImpacts(Vector3 before, Vector3 wanted, float dt)
        {
            impactCd -= dt;
            float sp = knockVel.magnitude;
            bool lodeSwing = LodeRule.On && LodeRule.Owned(this) && Time.time - lodeKnockT < 1.2f && Player.I && !Player.I.ghost && lodeKnockHit.source == (Unit)Player.I;
            if (sp < (lodeSwing ? 4f : 9f) || impactCd > 0 || isBoss) return;
            var pl = Player.I;
            var dir2 = knockVel / sp;
            if (lodeSwing)
            {
                Enemy struck = null; float best = float.MaxValue;
                // Sweeps this frame's travel from before to Pos against heavier owned enemies
                // ahead, and picks the one reached earliest. For example, with travel (2,0,0) and
                // a target at (1,0,0.5), t is 0.5 and the offset is 0.5. With both radii at 0.5
                // the reach is 1.3, so it is struck.
                var travel = Pos - before; travel.y = 0; float den = travel.sqrMagnitude;
                foreach (var o in Enemy.Active)
                {
                    if (o == this || !LodeRule.Owned(o) || LodeRule.Weight(o) <= LodeRule.Weight(this)) continue;
                    var to = o.Pos - before; to.y = 0;
                    if (Vector3.Dot(to, dir2) < 0) continue;
                    float t = den > 1e-5f ? Mathf.Clamp01(Vector3.Dot(to, travel) / den) : 0;
                    var off = to - travel * t;
                    float rr = radius + o.radius + 0.3f;
                    if (off.sqrMagnitude <= rr * rr && t < best) { best = t; struck = o; }
                }
                if (struck) { impactCd = 0.5f; LodeRule.Collide(this, struck, lodeKnockHit); knockVel *= 0.4f; Fx.Dust((Pos + struck.Pos) * 0.5f, 8, 3, Game.CurrentMapDust); return; }
            }
            var tgtDelta = wanted - Pos; tgtDelta.y = 0;
            // wanted minus Pos is the blocked part of the intended move. A shortfall along the
            // knock direction above 45% of this frame's travel counts as a wall.
            if (sp >= 9f && Vector3.Dot(tgtDelta, dir2) > sp * dt * 0.45f)
            {
                impactCd = 0.6f;
                // Power scales speed/18 into the range 0.4 to 1. At speed 12, maxHp 100 and weapon
                // damage 20, the slam deals 5.33 + 12 = 17.3. Without a player the flat term is
                // 10.
                float power = Mathf.Clamp(sp / 18f, 0.4f, 1f);
                knockVel = -dir2 * sp * 0.15f;
                stunT = Mathf.Max(stunT, rare ? 0.3f : 0.7f);
                Fx.Dust(Pos + dir2 * radius, 12, 4f, Game.CurrentMapDust);
                Fx.Burst(Pos + Vector3.up * height * 0.5f + dir2 * radius, Art.Hex("d8c8b0"), 10, 6, 0.14f, 0.5f, 0.6f);
                ImpactFlash.Spawn(Pos + Vector3.up * height * 0.5f + dir2 * radius, Color.white, 1.2f, 0.1f);
                Snd("heavy", 0.6f, 0.08f);
                if (pl)
                {
                    var tp = pl.Pos - Pos; if (tp.magnitude < 14) PixelCamera.Shake(0.2f);
                }
                Hud.Float(Pos + Vector3.up * (height + 0.6f), "WALL SLAM", Art.Hex("ffd0a0"), 0.8f);
                Damage(new Hit { amount = maxHp * 0.08f * power + (pl ? pl.WeaponDamage * 0.6f : 10f), source = pl, dir = -dir2, knock = 0, sfx = "" });
                return;
            }
            // Only the first overlapping non-boss enemy ahead is hit. It receives 70% of the speed
            // while this enemy keeps 40%. The other takes half weapon damage (8 without a player),
            // and this enemy takes 60% of that.
            foreach (var o in Enemy.Active)
            {
                if (o == this || o.dead || o.isBoss) continue;
                var dd = o.Pos - Pos; dd.y = 0;
                float gap = radius + o.radius + (lodeSwing ? 0.3f : 0.1f);
                // Testing speed inside the loop stops the slower lode-swing speeds between 4 and 9
                // from causing body hits.
                if (dd.sqrMagnitude > gap * gap || Vector3.Dot(dd, dir2) <= 0 || sp < 9f) continue;
                impactCd = 0.5f;
                o.knockVel += dir2 * sp * 0.7f;
                knockVel *= 0.4f;
                Fx.Dust((Pos + o.Pos) * 0.5f, 8, 3, Game.CurrentMapDust);
                ImpactFlash.Spawn((Pos + o.Pos) * 0.5f + Vector3.up, Color.white, 0.9f, 0.08f);
                Snd("hit", 0.5f, 0.08f);
                float cd = pl ? pl.WeaponDamage * 0.5f : 8;
                o.Damage(new Hit { amount = cd, source = pl, dir = dir2, knock = 0, stun = 0.3f, sfx = "" });
                Damage(new Hit { amount = cd * 0.6f, source = pl, dir = -dir2, knock = 0, sfx = "" });
                break;
            }
        }
        bool CanKnockdown
        {
            get
            {
                if (rare || isBoss || elite || illusion) return false;
                if (def.arch == Archetype.Totem || def.arch == Archetype.Burrow || def.arch == Archetype.Kamikaze) return false;
                // Beyond the exclusions, this needs wr, or an hr whose hover is not positive.
                return wr != null || (hr != null && hr.hover <= 0);
            }
        }
        /// <summary>
        /// Watches player projectiles within 5 units that are heading toward this enemy and whose
        /// path passes within radius + 0.8 of it. Only the first such projectile is considered.
        /// </summary>
        void TryDodge(float dt)
        {
            dodgeCd -= dt;
            if (dodgeCd > 0 || rare || Stunned || st != S.Chase) return;
            foreach (var b in Projectile.All)
            {
                if (!b || b.team != Team.Player || Ghosts.Is(b.owner)) continue;
                var to = Pos - b.transform.position; to.y = 0;
                if (to.sqrMagnitude > 25) continue;
                var d = b.vel; d.y = 0;
                float sp = d.magnitude; if (sp < 1 || Vector3.Dot(d, to) <= 0) continue;
                var lateral = Vector3.Cross(d.normalized, to).magnitude;
                if (lateral > radius + 0.8f) continue;
                // The cooldown restarts on detection even when the dodge roll fails. The dodge
                // chance is 35%, or 55% for elites.
                dodgeCd = Random.Range(2.5f, 4.5f);
                if (Random.value > (elite ? 0.55f : 0.35f)) return;
                // Picks the path-perpendicular side the enemy already sits on, so the 11-unit
                // sidestep pushes it away from the projectile line.
                var side = Vector3.Cross(Vector3.up, d.normalized) * (Vector3.Dot(Vector3.Cross(Vector3.up, d.normalized), to) >= 0 ? 1 : -1);
                knockVel += side * 11f;
                Fx.Dust(Pos, 5, 2.5f, Game.CurrentMapDust);
                if (visual) Afterimage.Spawn(visual, def.element != Element.Physical ? Elements.Color(def.element) : Art.Hex("d8d0c0"), 0.2f);
                Snd("dash", 0.25f, 0.08f); return;
            }
        }

        protected override void OnHurt(Hit h, float d)
        {
            if (!h.isDot) HurtVisuals(h, d);
            // Stores the last hit for LaunchCorpse. overkill is how far hp fell below zero.
            lastHitDir = h.dir; lastHitKnock = h.knock; lastHitCrit = h.crit; overkill = hp < 0 ? -hp : 0;
            if (World.Map == MapId.Elysium && IsEly) ElyRule.OnWindowDamage(this, d);
            HurtRest(h, d);
        }
        void HurtVisuals(Hit h, float d)
        {
            if (Time.time > voiceT)
            {
                voiceT = Time.time + Random.Range(0.25f, 0.45f);
                string v = sr ? "squelch" : wr ? "yelp" : (kind == EnemyKind.Rimeguard || kind == EnemyKind.GlacierGolem || kind == EnemyKind.ObsidianBrute || kind == EnemyKind.Totem) ? "clank" : hr ? "grunt" : null;
                if (v != null) Snd(v, 0.22f, 0.15f);
            }
            // Example: 25 damage against 100 maxHp gives 0.08 + 0.15 = 0.23, which clamps to 0.22
            // and becomes 0.308 on a crit.
            hitShakeT = Mathf.Clamp(0.08f + d / Mathf.Max(1, maxHp) * 0.6f, 0.08f, 0.22f) * (h.crit ? 1.4f : 1f);
            hitShakeDir = h.dir.sqrMagnitude > 0.01f ? new Vector3(h.dir.x, 0, h.dir.z).normalized : -transform.forward;
            float amt = (h.crit || h.knock >= 6) ? 0.2f : 0.11f;
            amt *= isBoss ? 0.3f : height >= 2.2f ? 0.6f : 1f;
            // A new squash starts only when the current one is nearly done or the new one is
            // stronger, so weak hits cannot cut short a strong squash.
            if (squashT <= 0.088f || amt > squashAmt) { squashT = 0.22f; squashAmt = amt; }
            if (hr) hr.flinchSide = Mathf.Sign(Vector3.Dot(transform.right, hitShakeDir));
            // The freeze is 0.11 seconds on crits. Otherwise it is 0.05 plus up to 0.05 more,
            // scaled by damage relative to maxHp.
            float freeze = h.crit ? 0.11f : 0.05f + Mathf.Min(0.05f, d / Mathf.Max(1, maxHp) * 0.3f);
            if (hr) hr.hitFreeze = freeze; if (wr) wr.hitFreeze = freeze; if (sr) sr.hitFreeze = freeze; if (wsp) wsp.hitFreeze = freeze; if (spr) spr.hitFreeze = freeze; if (ser) ser.hitFreeze = freeze;
        }
    }
}
