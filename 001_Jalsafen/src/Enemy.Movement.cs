using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        float RecoverTime => def.arch switch
        {
            Archetype.Slam => 0.9f,
            Archetype.Lunge => 0.6f,
            Archetype.Ranged => 0.45f,
            _ => 0.55f
        };

        // Telegraph sidestep: steer perpendicular around any lethal ground field
        // (fire, poison) so the intended counterplay is actually dodgeable; hopping
        // kits leap instead of sidestepping. Rares are exempt.
        Vector3 AvoidHazards(Vector3 wish)
        {
            // Near-zero wishes, rushes, lunges and rares keep their wish unchanged; steering them
            // would break committed attacks.
            if (wish.sqrMagnitude < 0.01f || rushT > 0 || st == S.Lunge || rare) return wish;
            Vector3 fwd = wish.normalized, steer = Vector3.zero;
            foreach (var gf in GroundField.All)
            {
                if (!gf || gf.team != Team.Enemy || gf.dps <= 0 || Ghosts.Is(gf.owner)) continue;
                Vector3 to = gf.transform.position - Pos; to.y = 0;
                // Detection reaches the field edge plus our own radius plus a 1.2 margin, e.g. a
                // 2.3 field and a 0.5 unit start steering at 4.0.
                float r = gf.radius + radius + 1.2f;
                // Ignores fields too far to matter and fields already underfoot; once inside 0.6
                // of the radius a sidestep would only circle in place.
                if (to.sqrMagnitude > r * r || to.sqrMagnitude < gf.radius * 0.6f * (gf.radius * 0.6f)) continue;
                if (Vector3.Dot(to, fwd) <= 0) continue;     // already behind us
                // A hop is only taken off cooldown and from the ground; it returns at once, so one
                // field triggers the leap and the rest are not weighed this frame.
                if ((kind == EnemyKind.Wolf || kind == EnemyKind.FrostWolf || kind == EnemyKind.Salamander || kind == EnemyKind.Spiderling || def.arch == Archetype.Hop) && hopCd <= 0 && !airborne)
                {
                    // most packs leap it instead of sidestepping (still shows the telegraph)
                    hopCd = 3f; airborne = true; hopping = true; airHits = 0; airY = 0.01f; airVy = 7f;
                    knockVel += fwd * 7f; Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
                    return wish;
                }
                var perp = Vector3.Cross(Vector3.up, to.normalized);
                // Bend toward whichever side the walk already leans, so the unit never turns back
                // across the field.
                if (Vector3.Dot(perp, fwd) < 0) perp = -perp;
                // Push fades linearly with distance: full strength at the centre, zero at the
                // detection edge, doubled so a near field outweighs the unit-length forward.
                steer += perp * (1f - to.magnitude / r) * 2f;
            }
            // The result is renormalised to the original wish length, so avoidance bends the path
            // but never speeds up or slows down the walk.
            return steer == Vector3.zero ? wish : (fwd + steer).normalized * wish.magnitude;
        }

        // Free to steer: not mid-attack and not airborne.
        bool Steering => st != S.Windup && st != S.Lunge && st != S.Recover && !airborne;
        // Map-wall soft sliding: after walking into a wall for a while, sidestep
        // along it for a moment; also ease back from the map bounds.
        Vector3 SteerAroundWalls(Vector3 wish, float dt)
        {
            if (wish.sqrMagnitude < 0.01f || !Steering) { detourT = 0; return wish; }
            float mag = wish.magnitude; Vector3 dir = wish / mag;
            // A chaser heading toward where it last saw the hero is allowed past the bound push,
            // so the edge never stops a pursuit.
            if (!(st == S.Chase && Vector3.Dot(dir, lastSeen - Pos) > 0))
            {
                // Near the map bounds: cancel any outward walk and push back inward.
                // Only the wish DIRECTION gets redirected - magnitude stays full.
                float bnd = World.Half - 4f;
                Vector3 outD = Vector3.zero;
                // outD points inward with length equal to the overshoot, e.g. x at bnd+2 gives
                // outD.x = -2.
                if (Pos.x > bnd) outD.x = -(Pos.x - bnd); else if (Pos.x < -bnd) outD.x = -bnd - Pos.x;
                if (Pos.z > bnd) outD.z = -(Pos.z - bnd); else if (Pos.z < -bnd) outD.z = -bnd - Pos.z;
                if (outD.sqrMagnitude > 0.0001f)
                {
                    Vector3 od = outD.normalized;
                    float into = Vector3.Dot(dir, -od);       // walking outward (undone next integration)
                    if (into > 0) dir += od * (into * 1f);    // cancel the outward walk
                    // Inward pull scales with overshoot and saturates at 4 units past the bound,
                    // adding at most 0.6.
                    dir += od * Mathf.Clamp01(outD.magnitude / 4f) * 0.6f;   // ease back inward
                    // If cancelling left almost nothing (walking straight out), slide along the
                    // bound instead of stopping dead.
                    if (dir.sqrMagnitude < 0.01f) dir = Vector3.Cross(Vector3.up, od);
                    dir.Normalize();
                }
            }
            // Walls are handled by Move() at integration time - detour memory is here.
            if (blockT > 0.3f && detourT <= 0)
            {
                // Keep the same side as the previous detour so repeated blocks don't flip back and
                // forth; the side test reads the old detour before it is overwritten.
                float side = Vector3.Dot(detour, Vector3.Cross(Vector3.up, dir)) < 0 ? -1f : 1f;
                // With no earlier detour the dot is zero, so the side is chosen at random.
                if (detour == Vector3.zero) side = UnityEngine.Random.value < 0.5f ? 1f : -1f;
                detour = Vector3.Cross(Vector3.up, dir) * side;
                // Resetting blockT means a fresh 0.3s of blocking is needed before the next
                // detour.
                detourT = UnityEngine.Random.Range(0.7f, 1.2f); blockT = 0;
            }
            if (detourT > 0)
            {
                detourT -= dt;
                // sidestep while re-approaching the wish bearing: turning corners past walls
                dir = (detour + dir * 0.3f).normalized;
            }
            return dir * mag;
        }
        // Stuck tracker + safety valve: an idle/returning enemy wedged out of
        // reach respawns at home after ~5s unseen.
        void TrackBlocked(Vector3 before, float dt)
        {
            // Also catch steering INTO walls: desired velocity didn't yield integration.
            Vector3 got = Pos - before; got.y = 0;
            Vector3 want = vel * dt; want.y = 0;
            // Skip stall tracking while attacking, barely moving or being knocked back: short
            // progress is expected then, so the timers only decay.
            if (!Steering || want.sqrMagnitude < 0.0004f || knockVel.sqrMagnitude > 4f)
            { blockT = Mathf.Max(0, blockT - dt); stuckT = Mathf.Max(0, stuckT - dt); return; }
            // Counts as blocked when forward progress is under 30% of what velocity asked for;
            // recovery decays twice as fast as blocking builds.
            if (Vector3.Dot(got, want.normalized) < want.magnitude * 0.3f)
            { blockT += dt; stuckT += dt; }
            else { blockT = Mathf.Max(0, blockT - dt * 2f); stuckT = Mathf.Max(0, stuckT - dt * 2f); }
            // Only idle or returning units are relocated; chasers and attackers are left to fight
            // it out.
            if (stuckT > 5f && (st == S.Return || st == S.Idle))
            {
                // Only while nobody is watching - ripping one home inside a live
                // fight ping-pongs it and falsely agro's the whole camp.
                if (!(Nav.On ? NavWatched() : HeroNear(26f)))
                {
                    stuckT = 0; blockT = 0; detourT = 0;
                    // Home is resolved against walls with our radius so the respawn never lands
                    // inside geometry.
                    transform.position = World.Resolve(home, radius);
                    vel = Vector3.zero;
                    // A returning unit already home has nothing left to return to.
                    if (st == S.Return) st = S.Idle;
                }
            }
        }
        // Any hero (local or remote) within r: a stall with NO hero nearby is
        // what makes relocation safe ("gone while the hero was away").
        bool HeroNear(float r)
        {
            float r2 = r * r;
            if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < r2) return true;
            foreach (var kv in Net.Remotes)
                if (kv.Value && ((kv.Value.transform.position - Pos).sqrMagnitude) < r2) return true;
            return false;
        }

        static void SeparationSnapshot()
        {
            // Runs once per frame however many enemies call it; later callers reuse the snapshot.
            if (sepFrame == Time.frameCount) return;
            sepFrame = Time.frameCount;
            sepCount = Active.Count;
            // Grows to twice the needed size so the arrays aren't reallocated every time the crowd
            // grows by one.
            if (sepPos.Length < sepCount) { sepPos = new Vector3[sepCount * 2]; sepWho = new Enemy[sepCount * 2]; }
            for (int i = 0; i < sepCount; i++)
            {
                var en = Active[i];
                sepWho[i] = en;
                // Destroyed entries are parked far off the map so the range test always rejects
                // them.
                sepPos[i] = en ? en.Pos : new Vector3(1e9f, 0, 1e9f);
            }
            if (Nav.Buckets) FillSepBuckets();
        }

        void ApplyMove(Vector3 wish, float dt)
        {
            hopCd -= dt;
            wish = AvoidHazards(wish);
            // Nav groups steer through NavSteer; everyone else slides around walls.
            wish = Nav.On && Nav.Ctx && NavAgent ? NavSteer(wish, dt) : SteerAroundWalls(wish, dt);
            // Bog and honey scale the wish after steering, so avoidance sees full-speed intent and
            // only the result is slowed.
            if (WorldGen.InBog(Pos)) { wish *= 0.65f; wetT = Mathf.Max(wetT, 1.5f); }  // muck slows walkers
            if (WorldGen.InHoney(Pos))
            {
                wish *= 0.6f;  // honeycomb slows everyone caught in it
                if (wish.sqrMagnitude > 1f && UnityEngine.Random.value < 0.06f) Fx.Drip(Pos + Vector3.up * 0.2f, radius);
            }
            // Movement level is taken before any further wish changes; speed is floored at 1 to
            // avoid division blowups.
            float moveLvl = Mathf.Clamp01(wish.magnitude / Mathf.Max(1f, speed));
            wish = LodeWorks.CurrentVelocity(this, wish);
            if (sr != null && !sr.deadPose && moveLvl > 0.05f &&
                (st == S.Chase || st == S.Idle || st == S.Return))
                wish *= Mathf.Lerp(0.1f, 2.1f, Mathf.Clamp01(sr.air * 1.6f));
            // On ice acceleration drops from 40 to 9 per second, so velocity lags the wish and
            // units skid; rares keep full grip.
            vel = Vector3.MoveTowards(vel, wish, (WorldGen.OnIce(Pos) && !rare ? 9f : 40f) * dt);
            Vector3 sep = Vector3.zero;
            SeparationSnapshot();
            // Separation measures from this one position so a shove computed earlier in the frame
            // doesn't bias the rest.
            Vector3 pre = Pos;   // baseline (pre-separation, pre-knock)
            if (Nav.Buckets) sep = SepNear(pre);
            else
                for (int i = 0; i < sepCount; i++)
                {
                    var en = sepWho[i];
                    if (en == this || en.dead || en.elyNoBody) continue;   // elyNoBody: nothing to shove back at
                    Vector3 oPos = sepPos[i];
                    // opposite-side ranges bail before the (expensive on il2cpp) Vector3 ops
                    float minD = radius + en.radius + 2f, dx = pre.x - oPos.x, dz = pre.z - oPos.z;
                    // Cheap rejection against the snapshot with a 2-unit margin, since positions
                    // may have moved since it was taken.
                    if (dx * dx + dz * dz >= minD * minD) continue;
                    Vector3 o = en.Pos;
                    float px = pre.x - o.x, pz = pre.z - o.z, range = radius + en.radius;
                    float dd = px * px + pz * pz;
                    if (dd >= range * range) continue;
                    float d = Mathf.Sqrt(dd);
                    // Push apart proportional to overlap, times 6; coincident units (d near 0) get
                    // no push rather than a NaN direction.
                    if (d > 0.001f) sep += new Vector3(px, 0, pz) / d * (range - d) * 6f;
                }
            // Bodiless units neither push nor are pushed.
            if (elyNoBody) sep = Vector3.zero;
            // Lodestar Reaches: lode enemies get an extra drift.
            if (World.Map == MapId.LodestarReaches && !puppet && IsLode)
                sep += LodeRule.Drift(this, dt);
            // Knockback and separation ride on top of velocity instead of being blended into it,
            // so they act at full strength this frame.
            var want = Pos + (vel + knockVel + sep) * dt;
            var prev = Pos;
            // A fresh knock from the local hero may be resolved by the lode rules instead.
            if (LodeRule.On && LodeRule.Owned(this) && knockVel.sqrMagnitude >= 16f
                && Time.time - lodeKnockT < 1.2f && lodeKnockHit.source == Player.I
                && Player.I && !Player.I.ghost && LodeRule.TryShear(this, prev, want))
                return;
            // Safe mode slides along walls; otherwise the target position is resolved.
            if (Nav.SafeOn) transform.position = World.Move(prev, (vel + knockVel + sep) * dt, radius, out _);
            else transform.position = World.Resolve(want, radius);
            // Stall tracking compares against the pre-move position to measure real progress after
            // wall resolution.
            TrackBlocked(prev, dt);
            if (Nav.On) NavWatch(wish, dt);
            KnockImpacts(prev, want, dt);
            if (knockVel.sqrMagnitude > 36f && Time.frameCount % 3 == 0) Fx.Dust(Pos - knockVel.normalized * radius * 0.5f, 1, 1.5f, Game.CurrentMapDust);

            float face = transform.eulerAngles.y;
            // Facing holds during windup so the telegraphed direction stays fixed.
            if (vel.sqrMagnitude > 0.2f && st != S.Windup)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                    Quaternion.LookRotation(vel), (kind == EnemyKind.Rimeguard ? 140f : 720f) * dt);
            // Stride cadence grows only above normal speed; slow walking keeps 1 so legs don't
            // crawl.
            float cad = vel.magnitude > 0.5f ? Mathf.Max(1f, vel.magnitude / Mathf.Max(0.5f, speed)) : 1f;
            if (hr)
            {
                hr.cadence = cad;
                // head tracking: glance at the hero once roused
                var ptk = Player.I;
                if (ptk && st != S.Idle && (ptk.Pos - Pos).sqrMagnitude < 400f)
                {
                    Vector3 toP = ptk.Pos - Pos; toP.y = 0;
                    Vector3 rel = transform.forward; rel.y = 0;
                    hr.lookYaw = Mathf.Lerp(hr.lookYaw, Vector3.SignedAngle(rel, toP, Vector3.up), 8f * dt);
                }
                else hr.lookYaw = Mathf.Lerp(hr.lookYaw, 0, 4f * dt);
                // body lean: 1 = turning at full speed
                if (dt > 0) hr.turn = Mathf.Lerp(hr.turn, Mathf.Clamp(Mathf.DeltaAngle(face, transform.eulerAngles.y) / dt / 400f, -1f, 1f), 10f * dt);
            }
            if (wr) wr.cadence = cad;
            // elite trail ghosts (only swifties get one - keeps it 1 instanced draw)
            if (elite && affix == "Swift" && visual && vel.sqrMagnitude > speed * speed * 0.5f)
            {
                if ((swiftGhostT -= dt) <= 0) { swiftGhostT = 0.1f; Afterimage.Spawn(visual, AffixColor("Swift"), 0.2f); }
            }
            // bombers: a lit fuse sputters every so often
            if (kind == EnemyKind.GoblinBomber && def.arch == Archetype.Kamikaze && UnityEngine.Random.value < 0.5f)
                Fx.Fire(Pos + Vector3.up * (height + 0.15f), 1, 0.12f, 1.4f, 0.2f);
            // per-step effects (grounded only)
            bool floored = (!hr || hr.hover <= 0) && wsp == null;
            if (floored && elite && affix != "Swift" && vel.sqrMagnitude > speed * speed * 0.3f)
            {
                if ((eliteStepT -= dt) <= 0) { eliteStepT = 0.24f; Fx.Glow(Pos + Vector3.up * 0.08f, AffixColor(affix), 1, 0.05f, 0.35f, 0.09f, 0.55f); }
            }
            if (floored && rare && vel.sqrMagnitude > 1f)
            {
                if ((rareStepT -= dt) <= 0)
                {
                    // Step interval shortens with pace: twice the speed is clamped to 1.6, giving
                    // 0.225s.
                    rareStepT = 0.36f / Mathf.Clamp(vel.magnitude / Mathf.Max(0.5f, speed), 0.6f, 1.6f);
                    Fx.Dust(Pos, 3, 1.3f, Game.CurrentMapDust);
                    var pt = Player.I;
                    if (radius > 1.1f && pt && (pt.Pos - Pos).sqrMagnitude < 100f) PixelCamera.Shake(0.04f);
                }
            }
            float mv = vel.magnitude / Mathf.Max(0.5f, speed);
            // flyers / hoverers: bank into the motion
            if (hr && hr.hover > 0)
            {
                hr.lean = Mathf.Lerp(hr.lean, Mathf.Clamp01(mv) * 0.45f, 6f * dt);
                hr.move = 0;
                if (mv > 0.6f && UnityEngine.Random.value < 0.3f)
                    Fx.Glow(Pos + Vector3.up * (hr.hover + height * 0.4f) - vel.normalized * 0.4f,
                        def.element != Element.Physical ? Elements.Color(def.element) : Art.Hex("d8c8f0"),
                        1, 0.1f, 0.2f, 0.07f, 0.4f);
            }
            if (wsp && visual)
            {
                Vector3 local = transform.InverseTransformDirection(vel);
                visual.localRotation = Quaternion.Slerp(visual.localRotation,
                    Quaternion.Euler(Mathf.Clamp(local.z * 4f, -20f, 20f), 0, Mathf.Clamp(-local.x * 4f, -20f, 20f)), 6f * dt);
            }
            // measured ground speed compensates for side-stepping (which also sets wish)
            float measured = MotionPresentation.LocomotionSpeed(prev, Pos, wish, dt,
                st == S.Windup || st == S.Lunge || dead || Stunned);
            // Swimmers animate from velocity; others use measured ground speed so wall-scraping
            // doesn't animate as full walking.
            SetAnim(Mathf.Clamp01((sr != null ? vel.magnitude : measured) / Mathf.Max(1f, speed)));
            // Takes the larger value so the stroke set here survives the SetAnim call just above.
            if (sr) sr.move = Mathf.Max(sr.move, moveLvl);  // propulsion swim stroke can outpace ground speed
            if (rareId == RareId.Kragmaw && vel.sqrMagnitude > 1f && UnityEngine.Random.value < dt * 1.2f)
                GroundField.Spawn(Pos, 1.3f, dmg * 0.6f, 5f, Element.Fire, Team.Enemy, this);
        }

        // Single source of truth for locomotion - covers every rig so remote
        // clients' animations match even though sim code only sets `move` locally.
        void SetAnim(float move)
        {
            if (crig) crig.move = move;
            // Hoverers get no walk cycle; their motion shows through lean instead.
            if (hr) hr.move = hr.hover > 0 ? 0 : move;
            if (wr) wr.move = move;
            // Swimmers never drop below 0.2 so they keep treading even when still.
            if (sr) sr.move = Mathf.Max(0.2f, move);
            if (spr) spr.move = move;
        }

        void WebShot(Vector3 dir)
        {
            var go = new GameObject("web");
            if (!webMesh)
            {
                var wb = new MeshBuilder(); wb.Blob(Vector3.zero, Vector3.one * 0.25f, 9, 0.2f);
                webMesh = wb.Build("web");
            }
            // The web mesh is created once and shared by every shot, so it must outlive any single
            // projectile.
            Art.MeshObject("webball", webMesh, Art.Mat("white", Color.white, new Color(0.6f, 0.9f, 1.2f), 0.05f), go.transform);  // shared mesh - never destroy
            Player.I?.NeonTrail(go, Art.Hex("e8f8ff"), 0.25f, 0.2f);
            // Projectile is spawned before the visual is offset, so the 0.8 lift is applied to the
            // spawned object.
            var p = Projectile.Spawn(go, Pos + dir * 0.6f, dir, RmWideAfter, RmWideAfter, Team.Enemy, this);
            p.radius = 0.4f; p.height = 0.8f;
            go.transform.localPosition = Vector3.up * 0.8f;
            p.onHit = (u, _) =>
            {
                // Feedback shows only when Damage reports a landed hit.
                if (u.Damage(new Hit { amount = dmg * 0.7f, source = this, root = TallyWalk, element = Element.Frost, dir = p.vel, knock = 1f }))
                {
                    Hud.Float(u.Pos + Vector3.up * 2.2f, "WEBBED", Art.Hex("e8f8ff"), 0.9f);
                    Fx.Frost(u.Pos + Vector3.up, 10, 0.6f);
                }
            };
            p.onEnd = _ => Fx.Burst(p.transform.position + Vector3.up * 0.8f, Color.white, 6, 3f, 0.1f, 0.5f);
            Snd("trap", 0.4f);
        }

        // Support kit: heal the weakest wounded ally. A Sun Priest also blesses
        // it with a short ward, unless the hero kills the priest in the cast.
        void SupportCast(Player target)
        {
            // Only allies under 75% health qualify; the lowest fraction within 10 units wins, and
            // shamans are never picked.
            Enemy ally = null; float worst = 0.75f;
            foreach (var e in Active)
                if (e != this && !e.dead && e.kind != EnemyKind.Shaman && (e.Pos - Pos).magnitude <= 10f && e.HpFrac < worst)
                { worst = e.HpFrac; ally = e; }

            bool sun = kind == EnemyKind.SunPriest;
            var c = sun ? Art.Hex("ffd34a") : Elements.Color(Element.Poison);
            if (ally)
            {
                Hud.Float(Pos + Vector3.up * (height + 0.5f), sun ? "BLESSING" : "HEALING", c, 0.9f);
                Fx.Magic(Pos + Vector3.up * 1.3f, c, 8, 0.4f, 0.6f, 0.14f);
                tg = Telegraph.Circle(ally.Pos, TallyWalk, 0.6f, c, () =>
                {
                    // If the ally dies during the telegraph, the cast fizzles but the caster still
                    // recovers.
                    if (!ally || ally.dead) { st = S.Recover; t = 0; return; }
                    for (int i = 0; i <= 8; i++) Fx.Magic(Vector3.Lerp(Pos + Vector3.up * 1.6f, ally.Pos + Vector3.up, i / 8f), c, 2, 0.1f, 0.3f, 0.12f);
                    ally.Heal(ally.maxHp * (sun ? 0.22f : 0.3f));
                    // elites and rares mend ONE nearest wounded buddy besides
                    if (elite || rare)
                    {
                        // Secondary heal only reaches units under 85% within 8 units of the main
                        // target, and never other support casters.
                        Enemy near = null; float worstNear = 0.85f;
                        foreach (var e in Active)
                            if (e != this && e != ally && !e.dead && e.def.arch != Archetype.Support
                                && (e.Pos - ally.Pos).sqrMagnitude <= 8f * 8f && e.HpFrac < worstNear)
                            { worstNear = e.HpFrac; near = e; }
                        if (near) { for (int i = 0; i <= 6; i++) Fx.Magic(Vector3.Lerp(ally.Pos + Vector3.up, near.Pos + Vector3.up, i / 6f), c, 1, 0.1f, 0.3f, 0.1f); near.Heal(near.maxHp * (sun ? 0.11f : 0.15f)); }
                    }
                    // The ward extends but never shortens an existing one.
                    if (sun) { ally.wardT = Mathf.Max(ally.wardT, 3f); Hud.Float(ally.Pos + Vector3.up * (ally.height + 0.4f), "BLESSED - kill the priest!", Art.Hex("ffe08a"), 0.8f); }
                    ImpactFlash.Spawn(ally.Pos + Vector3.up, c, 1.2f, 0.14f);
                    Snd("magic", 0.4f);
                    st = S.Recover; t = 0;
                });
                return;
            }
            // No wounded ally and no hero: nothing to cast, go straight to recovery.
            if (!target) { st = S.Recover; t = 0; return; }

            // Alone: the priest sets the hero's spot on fire; the shaman gases it.
            Vector3 spot = target.Pos;
            tg = Telegraph.Circle(spot, 2.3f, 1f, c, () =>
            {
                if (sun)
                {
                    Fx.Fire(spot, 18, 1.8f, 2f, 0.2f);
                    ImpactFlash.Spawn(spot + Vector3.up * 0.6f, c, 1.4f, 0.12f);
                    Snd("magic", 0.4f);
                    GroundField.Spawn(spot, 2.3f, dmg * 0.7f, 3.5f, Element.Fire, Team.Enemy, this);
                }
                else
                {
                    Fx.Smoke(spot + Vector3.up * 0.4f, 20, 1.6f, new Color(0.45f, 0.75f, 0.25f, 0.7f));
                    ImpactFlash.Spawn(spot + Vector3.up * 0.6f, c, 1.2f, 0.12f);
                    Snd("water", 0.4f);
                    GroundField.Spawn(spot, 2.3f, dmg * 0.8f, 4f, Element.Poison, Team.Enemy, this);
                }
                st = S.Recover; t = 0;
            });
        }

        // Pop back out of the ground; an eruption blasts everything around it.
        void Surface(bool erupt = false, bool hurt = true)
        {
            burrowed = false;
            if (mound) mound.gameObject.SetActive(false);
            if (visual) visual.gameObject.SetActive(true);
            if (ser) ser.emerge = 0.1f;
            // Burrow timer restarts at 3.5 on surfacing, longer than the 2.6 spent underground.
            surfaceShotT = 0.8f;   // don't snap off a shot the instant it pops out
            burrowT = 3.5f;
            if (erupt)
            {
                ImpactFlash.Spawn(Pos + Vector3.up, Elements.Color(def.element), 2.2f, 0.18f, true);
                if (def.element == Element.Fire) Fx.Fire(Pos, 30, 1.5f, 4f, 0.3f);
                else { Fx.Smoke(Pos + Vector3.up * 0.5f, 24, 1.6f, new Color(0.35f, 0.32f, 0.2f, 0.8f)); Fx.Element(Element.Water, Pos + Vector3.up, 20, 1.2f); }
                Fx.Dust(Pos, 16, 5f, Game.CurrentMapDust);
                Snd("boom", 0.8f); Snd("roar", 0.4f);
                if (Player.I && (Player.I.Pos - Pos).magnitude < 14f) PixelCamera.Shake(0.4f);
                // hurt=false lets a unit surface with the full show but no damage.
                if (hurt)
                {
                    Combat.Circle(Pos, rare ? 3.4f : 2.4f, Team.Enemy, u =>
                    {
                        var h = new Hit { amount = dmg * 1.3f, source = this, stun = 0.6f, knock = 9f, dir = u.Pos - Pos, element = def.element };
                        if (def.element == Element.Fire) { h.burnDps = dmg * 0.2f; h.burnDur = 3f; }
                        else { h.slow = 0.5f; h.slowDur = 2f; u.wetT = Mathf.Max(u.wetT, 3f); }
                        u.Damage(h);
                    });
                }
            }
        }

        // Stepped squash wobble of the mound while burrowed.
        void MoundWobble()
        {
            if (!mound || !burrowed) return;
            // The sine is quantised to eighths so the wobble steps in place of sliding smoothly;
            // height swings 0.6 to 1.0.
            float op = Mathf.Round((0.8f + Mathf.Sin(Time.time * 14f) * 0.2f) * 8f) / 8f;
            // Depth grows as height shrinks from 0.8, giving a squash and stretch.
            mound.localScale = new Vector3(1f, op, 1f + (op - 0.8f));
            mound.localRotation = Quaternion.Euler(0f, Mathf.Floor(Time.time * 8f) * 10f, 0f);
        }

        void Burrow()
        {
            burrowed = true;
            burrowT = 2.6f;
            // Mound is built once per enemy and only toggled afterwards.
            if (!mound)
            {
                var mb = new MeshBuilder().Tex(16);                          // textured mound
                // Fixed seeds keep the main blob shape the same every time; only the four bumps
                // are randomly placed.
                mb.Blob(Vector3.zero, new Vector3(0.75f, 0.3f, 0.95f), 777, 0.3f);
                for (int i = 0; i < 4; i++)
                    mb.Blob(new Vector3(UnityEngine.Random.Range(-0.5f, 0.5f), 0.12f, UnityEngine.Random.Range(-0.6f, 0.6f)), Vector3.one * 0.16f, 778 + i, 0.3f);
                var molt = World.Map == MapId.Emberfall ? Art.Mat("obsidian", Color.white, new Color(0.5f, 0.12f, 0.02f))
                         : World.Map == MapId.SunkenMire ? Art.Mat("dirt", Art.Hex("4a4030"))
                         : Art.Mat("dirt");
                mound = Art.MeshObject("mound", mb.Build("burrowMound"), molt, transform).transform;
            }
            mound.gameObject.SetActive(true);
            Fx.Dust(Pos, 14, 4f, Game.CurrentMapDust);
            if (def.element == Element.Fire) Fx.Fire(Pos, 10, 0.8f, 1.5f, 0.2f);
            else Fx.Element(Element.Water, Pos + Vector3.up * 0.3f, 10, 0.8f);
            if (visual) visual.gameObject.SetActive(false);
            Snd("dash", 0.4f);
        }
    }
}
