/*
 * Runs the hero's per-frame movement, the hits the hero deals and the damage the hero takes. Move
 * turns input into a target velocity scaled by state and terrain, steers vel toward it unless a
 * lunge or dash overrides it, moves the body through World.MoveBody24, then feeds the animation
 * rig. HitEnemy builds a Hit from crit, affinity and power modifiers and hands it to the target.
 * Only if the target accepts it does HitEnemy grant rewards and play effects, and it calls OnKill
 * when the target is left dead. Damage wraps DamageInner with Enemy.Updating cleared; DamageInner
 * filters ghosts, invulnerability, counters and shields before base.Damage and the follow-up
 * reactions.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Player : Unit
    {
        /// <summary>
        /// Order matters each frame: velocity is settled first, then position, then facing, and
        /// only then is the rig fed, because the rig code reads prevVel and the yaw captured before
        /// rotation.
        /// </summary>
        void Move(float dt)
        {
            // While rooted, the rig's stride is zeroed and cadence reset so the legs stop, and the
            // method returns before any position change.
            if (DepthsPvpRooted) { HoldDepthsPvpRoot(); if (rig) { rig.move = 0; rig.cadence = 1; } return; }
            if (LodeFlying || ElyWorks.HoldsHero(this)) return;
            // When input is blocked, input becomes zero and the steering branch also zeroes vel,
            // so the hero stops at once instead of decelerating.
            var mapMovementLocked = Hud.BlockingInput || !GameInput.GameplayReady;
            var input = mapMovementLocked ? Vector2.zero : GameInput.Move;
            var cam = PixelCamera.I;
            // Movement is camera-relative: input x runs along the camera's right and y along its
            // forward; without a camera, world X and Z are used.
            var move = cam ? cam.Right * input.x + cam.Forward * input.y : new Vector3(input.x, 0, input.y);

            // frozen scales speed by action state; states not listed keep 1. For example, Charging
            // with haste active gives BaseSpeed × 0.45 × 1.3, so 6 becomes 3.51 when every other
            // multiplier is 1.
            float frozen = 1f;
            switch (state)
            {
                // The basic advances through committed windup; never let a stale WASD edge retain it in
                // place for the entire execution limit before the already-windup-limited strike lands.
                case State.Windup: frozen = cur == 0 ? Mathf.Max(0.65f, kit.BasicMoveMul) : 0.45f; break;
                case State.Recover: frozen = 0.92f; break;
                case State.Charging: frozen = 0.45f; break;
                case State.Countering: frozen = kit.CounterMoveMul; break;
                case State.Channel: frozen = chanMoveMul; break;
            }
            float speed = BaseSpeed * MoveMul * SpeedMul * frozen * kit.MoveMulExtra * (hasteBuffT > 0 ? 1.3f : 1f);

            // Bog and honey checks both apply, so standing in both gives 0.65 × 0.6 = 0.39 of
            // speed. wetT is held at 1.5 s or more while in bog.
            if (WorldGen.InBog(Pos) && !Has(Power.Skaterunners))
            {
                speed *= 0.65f;
                wetT = Mathf.Max(wetT, 1.5f);
                if (vel.sqrMagnitude > 1 && Random.value < 0.2f) Fx.Dust(Pos, 1, 1.5f, new Color(0.30f, 0.26f, 0.18f, 0.8f));
            }
            if (WorldGen.InHoney(Pos) && !Has(Power.Skaterunners))
            {
                speed *= 0.6f;
                if (vel.sqrMagnitude > 1 && Random.value < 0.25f) Fx.Burst(Pos + Vector3.up * 0.1f, Art.Hex("e8a030"), 1, 1.2f, size: 0.09f, up: 0.4f);
                Hud.Tip("honey", "Honey", "Honey slows you down and nothing can knock you out of it. Burn it with fire to harden it into fast, slick caramel!", "f6c453");
            }

            // An active lunge replaces velocity outright, with no input steering or acceleration,
            // unless a dash is running, which takes priority.
            if (lungeT > 0 && state != State.Dashing)
            {
                lungeT -= dt;
                vel = lungeDir * lungeSpeed;
            }
            else if (state == State.Dashing)
            {
                // Dash speed eases from 1.2× down to 0.6× dashSpeed over the dash; halfway through
                // (stateT/stateDur = 0.5) it is 0.9×. Blink dashes hold vel at zero.
                vel = dash.blink ? Vector3.zero : dashDir * dashSpeed * Mathf.Lerp(1.2f, 0.6f, stateT / stateDur);
            }
            else
            {
                if (mapMovementLocked) vel = Vector3.zero;
                // The raw input velocity passes through LodeWorks.CurrentVelocity before the
                // acceleration rate is chosen, so the rates below compare against its result.
                var target = LodeWorks.CurrentVelocity(this, move * speed);
                float accel;
                // The rate depends on intent: 80 when braking to a stop, 110 when starting from
                // near rest, 160 when the target points against current motion (dot < 0), 90 when
                // speeding up and 70 when slowing.
                if (target.sqrMagnitude < 0.01f) accel = 80;
                else if (vel.sqrMagnitude < 1) accel = 110;
                else if (Vector3.Dot(target, vel) < 0) accel = 160;
                else accel = target.sqrMagnitude > vel.sqrMagnitude ? 90 : 70;

                bool ice = WorldGen.OnIce(Pos);
                // Skaterunners or AvalancheCore turn ice into a flat 1.25× boost and clear the ice
                // flag, so the slippery branch below is skipped.
                if (ice && (Has(Power.Skaterunners) || Has(Power.AvalancheCore)))
                {
                    target *= 1.25f;
                    ice = false;
                    if (vel.sqrMagnitude > 9 && Random.value < 0.3f) Fx.Frost(Pos, 1, 0.2f);
                }
                if (ice)
                {
                    target *= 1.2f;
                    // On ice the rate drops to 11, or to 26 once speed exceeds 1.5× target plus 3.
                    // With a target of 6 that threshold is 12, so only a strong overspeed gets the
                    // firmer correction.
                    accel = vel.magnitude > target.magnitude * 1.5f + 3 ? 26 : 11;
                    // The flag keeps the ice hint to one showing for as long as it stays set.
                    if (!iceHintShown)
                    {
                        iceHintShown = true;
                        Hud.Float(Pos + Vector3.up * 2.6f, "Slippery ice!", Art.Hex("bff0ff"), 1.2f);
                    }
                    if (vel.sqrMagnitude > 9 && Random.value < 0.5f) Fx.Frost(Pos + Vector3.up * 0.1f - vel.normalized * 0.3f, 1, 0.2f);
                    // Lean grows with the gap between actual and wanted velocity, reaching 0.5 at
                    // a gap of 10. Taking the max means it is only ever raised here.
                    if (rig) rig.lean = Mathf.Max(rig.lean, Mathf.Clamp01((vel - target).magnitude / 10f) * 0.5f);
                }
                // vel moves at most accel × dt per frame; at 60 fps with accel 110 that is about
                // 1.83 units/s per frame.
                vel = Vector3.MoveTowards(vel, target, accel * dt);
            }

            var start = Pos;
            // Knockback is added to the displacement without being stored in vel, so it never
            // feeds the steering or the animation maths.
            var raw = Pos + (vel + knockVel) * dt;
            // The Lodestar pull is multiplied by dt again here, and it is skipped for ghosts.
            if (World.Map == MapId.LodestarReaches && !ghost) raw += LodeRule.HeroPull(this, dt) * dt;
            raw = HoldAtStruckFoe(raw);
            // The intended displacement is resolved against the world with the hero's radius, and
            // the result becomes the new position; start is kept for the locomotion speed measured
            // later.
            transform.position = World.MoveBody24(start, raw - start, radius, out _);

            // The yaw is captured before turning so the turn rate below can be measured.
            float oldYaw = transform.eulerAngles.y;
            // Facing follows velocity only in Free, Channel, or Recover after 0.06 s, and only
            // above a speed of about 0.55 (sqrt 0.3), turning at most 1700 degrees per second.
            if ((state == State.Free || state == State.Channel || (state == State.Recover && stateT > 0.06f)) && vel.sqrMagnitude > 0.3f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(vel), 1700 * dt);

            if (rig && dt > 0)
            {
                var fwd = transform.forward; fwd.y = 0;
                var dvel = vel - prevVel;
                // Forward acceleration is the change in velocity along the flattened facing, per
                // second. Dividing by 60 and clamping maps it to −1..1, which is then smoothed at
                // rate 12.
                float long_ = Vector3.Dot(dvel, fwd) / dt;
                rig.accel = Mathf.Lerp(rig.accel, Mathf.Clamp(long_ / 60f, -1, 1), 12 * dt);
                float speedNow = vel.magnitude, speedOld = prevVel.magnitude;
                var wantDir = move.sqrMagnitude > 0.01f ? move.normalized : Vector3.zero;
                // A reversal needs a previous speed above 80% of base, and either no input or
                // input more than about 101 degrees away from the old direction (dot below −0.2).
                bool reversing = speedOld > BaseSpeed * 0.8f &&
                    (wantDir == Vector3.zero || Vector3.Dot(wantDir, prevVel / Mathf.Max(0.01f, speedOld)) < -0.2f);
                skidT -= dt;
                // skidT limits skid dust to one puff every 0.12 s, and none in safe zones.
                if (reversing && state == State.Free && skidT <= 0 && !World.InSafeZone(Pos))
                {
                    skidT = 0.12f;
                    Fx.Dust(Pos - prevVel.normalized * 0.2f, 2, 2f, Game.CurrentMapDust);
                }
                // Start-up dust fires when speed jumps from below 0.5 to above 2 within one frame.
                if (speedOld < 0.5f && speedNow > 2f && state == State.Free && !World.InSafeZone(Pos)) Fx.Dust(Pos - fwd * 0.3f, 3, 1.6f, Game.CurrentMapDust);
                // prevVel only updates on frames that feed the rig, so the reversal test always
                // compares against the last such frame.
                prevVel = vel;
            }

            if (rig && dt > 0)
            {
                // The yaw change is converted to degrees per second; 400 deg/s saturates rig.turn
                // at ±1.
                float dYaw = Mathf.DeltaAngle(oldYaw, transform.eulerAngles.y) / dt;
                rig.turn = Mathf.Lerp(rig.turn, Mathf.Clamp(dYaw / 400f, -1, 1), 10 * dt);
            }

            if (AnimClock.Legacy)
            {
                // The legacy path derives stride straight from vel, and dashing forces stride to
                // zero.
                rig.move = Mathf.Clamp01(vel.magnitude / BaseSpeed) * (state == State.Dashing ? 0 : 1);
                rig.cadence = vel.magnitude > 0.5f ? Mathf.Max(1f, vel.magnitude / BaseSpeed) : 1f;
            }
            else
            {
                // A lunge counts as visible while lungeT runs, or for 0.6 s after lungeAt while
                // moving faster than 1.25× speed + 0.5. With a speed of 6 that is 8.
                float lungeVisualSpeed = speed * 1.25f + 0.5f;
                bool visibleLunge = lungeT > 0 || (Time.time - lungeAt < 0.6f && vel.sqrMagnitude > lungeVisualSpeed * lungeVisualSpeed);
                if (visibleLunge && state != State.Dashing) rig.StepLunge(0.03f);
                // Start and end positions plus vel go to LocomotionSpeed, flagged when a lunge or
                // dash is showing; its result drives stride, cadence and travel below.
                float normalSpeed = MotionPresentation.LocomotionSpeed(start, Pos, vel, dt, visibleLunge || state == State.Dashing);
                rig.move = Mathf.Clamp01(normalSpeed / BaseSpeed);
                // Cadence never drops below 1 and rises above base speed. For example, 9 against a
                // base of 6 gives 1.5.
                rig.cadence = normalSpeed > 0.5f ? Mathf.Max(1f, normalSpeed / BaseSpeed) : 1f;
                rig.localHero = !ghost;
                rig.Travel(normalSpeed * dt);
            }

            var fwdY = transform.forward; fwdY.y = 0;
            var aim = aimDir; aim.y = 0;
            // The head turns toward the aim only in Free state, using the signed angle from the
            // flattened facing to the flattened aim.
            float targetLook = state == State.Free && aim.sqrMagnitude > 0.01f
                ? Vector3.SignedAngle(fwdY, aim, Vector3.up) : 0f;
            rig.lookYaw = Mathf.Lerp(rig.lookYaw, targetLook, 12 * dt);
            // The hurt pose rises as hp falls below 30%: at 15% it targets 0.5 and at 0 it targets
            // 1. It changes by 2 per second and targets 0 when dead.
            rig.hurt = Mathf.MoveTowards(rig.hurt, dead ? 0 : Mathf.Clamp01((0.3f - hp / maxHp) / 0.3f), dt * 2);

            if (AnimClock.Legacy)
            {
                // The legacy step timer drains in proportion to stride, so at full stride dust
                // puffs every 0.33 s.
                footT -= dt * rig.move;
                if (footT <= 0 && rig.move > 0.3f)
                {
                    footT = 0.33f;
                    Fx.Dust(Pos, 1, 0.6f, Game.CurrentMapDust);
                }
            }
            else if (rig.Footfalls != seenFootfalls)
            {
                // A lower counter or an unset foot position is treated as a rig reset: the count
                // resyncs without a dust puff.
                bool reset = rig.Footfalls < seenFootfalls || rig.LastFootWorld == Vector3.zero;
                seenFootfalls = rig.Footfalls;
                if (!reset && rig.move > 0.3f)
                    Fx.Dust(rig.LastFootWorld, 1, 0.6f, Game.CurrentMapDust);
            }
        }

        /// <summary>
        /// Returns true only when the target accepts the hit. coef ≥ 0.3 marks a committed hit,
        /// which can consume ambush and perfect bonuses and earns full style. Side effects run only
        /// after acceptance, in a fixed order: bookkeeping, rewards, effects, procs, then kill
        /// handling.
        /// </summary>
        public bool HitEnemy(Unit u, float coef, Vector3 dir, float knock,
            Element el = Element.Physical, bool forceCrit = false, float hitstop = 0f,
            float stun = 0f, float root = 0f, float slow = 0f, float slowDur = 0f,
            float energyGain = 3f, float bleed = 0f, bool fx = true)
        {
            // Null or dead targets are rejected, and ghosts only produce a cosmetic impact, both
            // returning false.
            if (u == null || u.dead) return false;
            if (ghost) { GhostImpact(u, coef, dir, el, fx); return false; }

            // Mastery: fighting your favoured enemy kind deals more, and banks faster.
            if (u is Enemy favEnemy) coef *= Mastery.Bonus(this, favEnemy.kind);

            // Shadow Runner opening: the next committed hit out of concealment is a guaranteed critical
            // that also carries the class's consumable damage multiplier.
            if (ambushT > 0 && coef >= 0.3f) { ambushT = 0; brushT = 0; forceCrit = true; coef *= 1.4f;
                Hud.Float(u.Pos + Vector3.up * (u.height + 0.6f), "AMBUSH!", Art.Hex("ffd34a"), 0.9f);
                Fx.Glow(u.Pos + Vector3.up, Art.Hex("b6ffb0"), 12, 0.6f, 1.2f, 0.12f, 1.2f); }
            // The perfect-dodge bonus is consumed by the next committed hit. If ambush is also
            // active both stack, so coef rises by 1.4 × 1.5 = 2.1×.
            if (perfectT > 0 && coef >= 0.3f)
            {
                perfectT = 0; forceCrit = true;
                hitstop = Mathf.Max(hitstop, 0.08f);
                coef *= 1.5f;
            }

            // Unless forced, crit chance is the hero's CritChance plus the kit's per-target extra.
            bool crit = forceCrit || Random.value < CritChance + kit.CritChanceExtra(u);
            // dmg is kept separate from styleDmg because burn, bleed and arcane arcs are derived
            // from this pre-affinity value.
            float dmg = WeaponDamage * coef * DmgMul * kit.DamageMul * (crit ? CritMul : 1f) * (furyBuffT > 0 ? 1.4f : 1f);

            float affinity = FirePct + FrostPct + ArcanePct;
            Element elem = Element.Physical;
            // The strongest affinity picks the element, with ties going to Fire, then Frost. For
            // example, Fire 0.2 and Frost 0.2 gives Fire.
            if (affinity > 0) elem = FirePct >= FrostPct && FirePct >= ArcanePct ? Element.Fire : FrostPct >= ArcanePct ? Element.Frost : Element.Arcane;

            // An element passed by the caller overrides the affinity element.
            var hitElem = el != Element.Physical ? el : elem;
            if (hitElem == Element.Frost && Has(Power.FrozenCrown)) dmg *= 1.25f;
            // The affinity total adds directly to the multiplier (0.3 gives 1.3×), and each
            // StyleRank adds 3%.
            float styleDmg = dmg * (1f + affinity) * (1f + StyleRank * 0.03f) * Boons.DamageMul(u) * Talents.DamageMul(this, u, hitElem, Time.time - dashEndTime);
            if (Has(Power.AvalancheCore) && WorldGen.OnIce(Pos)) styleDmg *= 1.25f;

            if (Has(Power.GulpsGullet))
            {
                // On a target that is not already wet, GulpsGullet gives no bonus this hit but may
                // wet it for 3 s, enabling the 1.3× on later hits.
                if (u.wetT > 0) styleDmg *= 1.3f;
                else if (Random.value < 0.25f) { u.wetT = 3f; Fx.Element(Element.Water, u.Pos + Vector3.up, 6, 0.4f); }
            }

            // Crits get at least 0.045 s of hitstop.
            var hit = new Hit
            {
                amount = styleDmg, crit = crit, source = this, dir = dir, knock = knock,
                element = hitElem,
                hitstop = crit ? Mathf.Max(hitstop, 0.045f) : hitstop,
                slow = slow, slowDur = slowDur, root = root, stun = stun,
            };
            // Burn uses dmg, not styleDmg. For example, dmg 10 with FirePct 0.2 and Ember gives 10
            // × 0.3 × 0.6 = 1.8 burn per second for 3 s.
            if (FirePct > 0 || Has(Power.Ember)) { hit.burnDps = dmg * (FirePct + (Has(Power.Ember) ? 0.1f : 0)) * 0.6f; hit.burnDur = 3f; }
            // Frost affinity adds its slow only when the caller supplied no slow duration.
            if (FrostPct > 0 && hit.slowDur <= 0) { hit.slow = 0.3f; hit.slowDur = 1.5f; }
            float bl = bleed + (Has(Power.GreymawFang) ? 0.4f : 0);
            // Bleed spreads dmg × bl over 3 s, and TwinFangs doubles it; GreymawFang alone gives
            // 10 × 0.4 / 3 ≈ 1.33 per second on dmg 10.
            if (bl > 0) { hit.bleedDps = dmg * bl / 3f * (Has(Power.TwinFangs) ? 2f : 1f); hit.bleedDur = 3f; }
            // The Frozen Crown root fires when frozenCrownT is at or below zero and resets it to
            // 5, turning the hit's element to Frost after the 1.25× was already decided from
            // hitElem.
            if (Has(Power.FrozenCrown) && frozenCrownT <= 0) { frozenCrownT = 5f; hit.root = Mathf.Max(hit.root, 1.2f); hit.element = Element.Frost; }

            // A rejected hit stops here: no style, energy, effects, procs or kill handling.
            if (!u.Damage(hit)) return false;
            lastCombatTime = Time.time;
            ObserveRecoveryCombat(u);
            RecordComboReward(u);
            AddStyle(coef >= 0.3f ? 1f : 0.4f, styleDmg);
            // Aura flares are limited to one every 0.12 s.
            if (aura && Time.time > auraFlareCd)
            {
                auraFlareCd = Time.time + 0.12f;
                aura.Flare(crit ? 1f : 0.45f);
            }

            Boons.OnHit(this, u, styleDmg, crit);
            AddEnergy(energyGain);
            HealLifeOnHit();
            if (fx)
            {
                var col = hitElem != Element.Physical ? Elements.Color(hitElem) :
                            crit ? Art.Hex("ffe08a") : kit.HitColor;
                // Intensity is 0.6 on a crit; otherwise 0.22 + 0.08 × coef, so coef 1 gives 0.30.
                float intensity = crit ? 0.6f : 0.22f + coef * 0.08f;
                Fx.Hit(u.Pos + Vector3.up * u.height * 0.6f, col, hitElem, intensity);

                // Per-class impact signature, capped per frame so a many-blade whirl stays readable.
                if (Time.frameCount != sigFrame) { sigFrame = Time.frameCount; sigCount = 0; }
                // sigFrame and sigCount count hits per frame; the post-increment means only the
                // first four hits in a frame get the class signature.
                if (sigCount++ < 4)
                    kit.HitFx(u, u.Pos + Vector3.up * u.height * 0.6f, dir, crit, Mathf.Clamp01(intensity + (coef >= 1.5f ? 0.25f : 0)));

                // Affinity impact rings, crits and heavies only.
                if (crit || coef >= 1.5f)
                {
                    // sigCount has already been incremented, so ≤ 2 limits affinity rings to the
                    // first two hits of the frame.
                    if (sigCount <= 2)
                    {
                        var a = Aff;
                        if (a.tier >= 3) RingWave.Spawn(u.Pos, a.glow, 1.3f + a.tier * 0.15f, 0.3f, 0.16f, 0.25f);
                        if (a.tier >= 4) RingWave.Spawn(u.Pos, a.core, 2.3f, 0.4f, 0.12f, 0.5f);
                    }
                }

                // Stormforged: an ordinary hit trails crackling charge the foe carries home.
                if (sigCount <= 3 && Aff.storm) Electrified.Apply(u, crit ? 1.1f : 0.65f);
            }
            // Crits add camera shake and kick plus two mirrored slashes at +45 and −45 degrees.
            if (crit)
            {
                PixelCamera.Shake(0.12f);
                PixelCamera.Kick(dir, 0.18f);

                // The slash direction is flattened, falling back to the hero's facing when dir is
                // nearly zero.
                var dir3 = dir.sqrMagnitude > 0.01f ? new Vector3(dir.x, 0, dir.z).normalized : transform.forward;
                SlashFx.Spawn(u.Pos - dir3 * 0.6f, dir3, 1.1f, 120f, kit.TrailColor, 1, 0.14f, u.height * 0.6f, 45f);
                SlashFx.Spawn(u.Pos - dir3 * 0.6f, dir3, 1.1f, 120f, Color.white, -1, 0.14f, u.height * 0.6f, -45f);
                Fx.Ring(u.Pos, kit.TrailColor, 0.3f, 10, 4f, false, 0.1f);
            }

            // Arcane affinity has a 30% chance to arc dmg × ArcanePct × 2 to a nearby unit.
            if (ArcanePct > 0 && Random.value < 0.3f) ArcaneArc(u, dmg * ArcanePct * 2f);
            if (crit && Has(Power.MoltenGrip) && Random.value < 0.5f) GroundField.Spawn(u.Pos, 1.6f, WeaponDamage * 0.8f, 3f, Element.Fire, Team.Player, this, false, true);
            ElementalWeapons.OnHit(this, u, styleDmg, crit);
            if (Talents.Has(this, TalentId.VampiricEdge)) Heal(styleDmg * 0.02f, false);

            kit.OnHitDealt(u, crit);
            // Kill effects can call HitEnemy again, so a kill here can chain into further kills.
            if (u.dead) OnKill(u);
            return true;
        }

        /// <summary>
        /// Picks the unit nearest the struck one within 5 units, excluding it, draws seven sparks
        /// along the line between them, and damages it directly. Going through Damage rather than
        /// HitEnemy, the arc cannot crit, gain style or arc again.
        /// </summary>
        void ArcaneArc(Unit from, float dmg)
        {
            var next = Combat.Nearest(from.Pos, Team.Player, 5f, from);
            if (!next) return;
            var p0 = from.Pos + Vector3.up;
            var p1 = next.Pos + Vector3.up;
            for (int i = 0; i <= 6; i++)
                Fx.Magic(Vector3.Lerp(p0, p1, i / 6f) + Random.insideUnitSphere * 0.15f, Elements.Color(Element.Arcane));
            ImpactFlash.Spawn(p1, Elements.Color(Element.Arcane), 0.5f, 0.10f, false);
            next.Damage(new Hit { amount = dmg, source = this, element = Element.Arcane, sfx = "magic" });
        }

        void OnKill(Unit u)
        {
            // Powers and talents resolve first, then streak call-outs, then kill explosions, which
            // can recurse through HitEnemy.
            Boons.OnKill(this, u);
            if (Talents.Has(this, TalentId.Bloodthirst)) Heal(maxHp * 0.04f, false);
            // ++killTally is only evaluated when Shardstorm is held, so every fourth kill with the
            // talent fires a volley.
            if (Talents.Has(this, TalentId.Shardstorm) && ++killTally % 4 == 0) ShardmotherVolley();
            // Combo tally — kills landing close together are the whole point of
            // reading the arena, so reward the streak with a call-out.
            float now = Time.time;
            killTimes.Add(now);
            // killTimes keeps a 1.6 s sliding window. For kills at 0, 1.0 and 2.0 s, the first has
            // dropped out by the third, so chain is 2.
            killTimes.RemoveAll(k => now - k > 1.6f);
            int chain = killTimes.Count;
            if (chain == 2) ComboTag("DOUBLE KILL", Art.Hex("ff9a5a"), 4f);
            else if (chain == 3) ComboTag("TRIPLE KILL", Art.Hex("ff6a4a"), 7f);
            else if (chain >= 4) ComboTag("RAMPAGE x" + chain, Art.Hex("ff4a8a"), 10f);
            // Air and execution tags are checked independently and can appear alongside a streak
            // tag.
            if (u is Enemy ek && ek.Airborne) ComboTag("AIR KILL", Art.Hex("8ff3ff"), 5f);
            if (u is Enemy ex && ex.WasExecuted) ComboTag("EXECUTION", Art.Hex("ff5a4a"), 6f);
            // Each kill has a 35% chance to arm a 2.8-radius circle at ground level. Its callback
            // blasts everything inside through HitEnemy at coef 2, so those hits can crit and
            // kill.
            if (Has(Power.SkragsFuse) && Random.value < 0.35f)
            {
                var at = u.Pos; at.y = 0;
                Fx.Fire(at + Vector3.up * 0.4f, 6, 0.2f, 1f, 0.12f);
                Telegraph.Circle(at, 2.8f, 1f, Art.Hex("ffb04a"), () =>
                {
                    ImpactFlash.Spawn(at + Vector3.up, Art.Hex("ffb04a"), 2f, 0.16f, true);
                    Fx.FireSpray(at, Vector3.up, 24, 9f, 0.35f, 0.3f);
                    Fx.Ring(at, Art.Hex("ffb04a"), 0.5f, 20, 7f, false, 0.16f);
                    Sfx.Play("boom", 0.6f, 0.08f);
                    PixelCamera.Shake(0.2f);
                    Combat.Circle(at, 2.8f, Team.Player, v => HitEnemy(v, 2f, v.Pos - at, 8f, Element.Fire));
                }).cancelOnStun = false;
            }
            // Every kill with Eclipse bursts through HitEnemy at coef 0.6 in a 3-unit radius, so
            // one kill can cascade into more bursts.
            if (Has(Power.Eclipse))
            {
                var at = u.Pos;
                Fx.Burst(at + Vector3.up * 0.6f, Art.Hex("b48cff"), 22, 8f, 0.14f, 0.5f, 0.6f);
                ImpactFlash.Spawn(at + Vector3.up, Art.Hex("b48cff"), 1.6f, 0.15f, true);
                Sfx.Play("boom", 0.5f, 0.08f);
                Combat.Circle(at, 3f, Team.Player, v => HitEnemy(v, 0.6f, v.Pos - at, 6f, Element.Arcane, energyGain: 1f));
            }
            EndgameMythics.OnKill(this, u);
            kit.OnKill(u);
        }

        /// <summary>
        /// Coroutine: shows an afterimage at once, then after 0.5 s bursts at the position captured
        /// when it started, not the hero's current one.
        /// </summary>
        IEnumerator PhaseEcho(Vector3 at)
        {
            if (visual) Afterimage.Spawn(visual, Art.Hex("8affd0"));
            yield return new WaitForSeconds(0.5f);
            ImpactFlash.Spawn(at + Vector3.up, Art.Hex("8affd0"), 1.4f, 0.12f, false);
            Fx.Ring(at, Art.Hex("8affd0"), 0.3f, 14, 6f, true, 0.1f);
            Combat.Circle(at, 2.2f, Team.Player, v => HitEnemy(v, 0.6f, v.Pos - at, 4f, Element.Arcane, energyGain: 1f));
        }

        void ShardmotherVolley()
        {
            // Six homing bolts fan out 60 degrees apart, starting from aimDir, each hitting at
            // coef 0.5 with the bolt's velocity as knock direction.
            for (int i = 0; i < 6; i++)
            {
                var d = Quaternion.Euler(0, i * 60f, 0) * aimDir;
                Bolt(d, 14f, 12f, Elements.Color(Element.Arcane), 0.18f, 0, (u, b) => HitEnemy(u, 0.5f, b.vel, 1.5f, Element.Arcane, energyGain: 1f), Element.Arcane).homing = 240f;
            }
            Sfx.Play("magic", 0.6f, 0.08f);
        }

        /// <summary>
        /// Enemy.Updating is cleared while the hero takes damage and restored in finally, even if
        /// DamageInner throws.
        /// </summary>
        public override bool Damage(Hit h)
        {
            var savedUpdater = Enemy.Updating;
            Enemy.Updating = null;
            try { return DamageInner(h); }
            finally { Enemy.Updating = savedUpdater; }
        }

        bool DamageInner(Hit h)
        {
            // Hits from ghost sources, or any hit while the hero is a ghost, are ignored.
            if (Ghosts.Is(h.source) || ghost) return false;
            // The perfect-dodge check runs before the invulnerability rejection. A direct enemy
            // hit within 0.30 s of dash start (0.45 with the power, plus 0.1 with the talent)
            // triggers PerfectDodge unless it was already used, and the hit is still rejected just
            // below.
            if (!dead && invuln > 0 && !perfectUsed && !h.isDot && h.amount > 0 && h.source && h.source.team == Team.Enemy)
            {
                if (Time.time - dashStartTime < (Has(Power.Perfectionist) ? 0.45f : 0.30f) + (Talents.Has(this, TalentId.Perfectionist) ? 0.1f : 0f))
                    PerfectDodge(h.source);
            }
            if (dead || invuln > 0) return false;
            // While countering, any blockable hit from another source triggers the kit's riposte
            // and deals nothing.
            if (state == State.Countering && !h.unblockable && h.source != null && h.source != this)
            {
                if (World.Map == MapId.Elysium) ElyOnPerfectDodge(h.source);
                kit.Riposte(h.source, h);
                return false;
            }
            // h is passed by reference, so the Elysium hook, mythics and a boss's Lethal may each
            // rewrite it; the Elysium hook can also veto it.
            if (World.Map == MapId.Elysium && !ElyPreDamage(ref h)) return false;
            if (ElyMythics.Worn && h.amount > 0) ElyMythics.OnHeroHurt(this, ref h);
            if (h.source is Boss bossSource && h.amount > 0) bossSource.Lethal(ref h, this);
            if (h.amount > 0) lastCombatTime = Time.time;

            // The shield absorbs in scaled terms. Shield 10, amount 30 and damageTakenMul 0.5
            // absorb 10 and leave 30 − 10/0.5 = 10. With amount 20, nothing is left and the hit
            // reads ABSORBED.
            if (shield > 0 && h.amount > 0)
            {
                float absorbed = Mathf.Min(shield, h.amount * damageTakenMul);
                shield -= absorbed;
                h.amount -= absorbed / Mathf.Max(0.01f, damageTakenMul);
                Fx.Magic(Pos + Vector3.up, Art.Hex("ffd34a"), 6, 0.6f, 0.6f, 0.1f);
                if (h.amount <= 0.5f) { Hud.Float(Pos + Vector3.up * 2.2f, "ABSORBED", Art.Hex("ffd34a"), 0.8f); return false; }
            }

            if (h.sfx == null) h.sfx = "hurt";
            // hp is sampled before base.Damage so RecordHit gets the health actually lost.
            float before = hp;
            metricHitElement = h.element; metricHitDot = h.isDot;
            bool hit = base.Damage(h);
            if (hit) ObserveRecoveryCombat(h.source);
            if (hit) RecordHit(h, before - hp);
            // A direct enemy hit landing while a telegraph resolves shakes the hero, but only on
            // Lodestar or when LodeRule applies everywhere.
            if (hit && Telegraph.Resolving && !h.isDot && h.source && h.source.team == Team.Enemy && (World.Map == MapId.LodestarReaches || LodeRule.Anywhere))
                Shaken();
            if (hit) kit.OnDamaged(h.amount);

            // Second Wind: below 30% hp, at most once per 30 s, adds a shield of 25% of max hp.
            if (hit && !dead && hp < maxHp * 0.3f && Time.time > secondWindCd && Talents.Has(this, TalentId.SecondWind))
            {
                secondWindCd = Time.time + 30f;
                shield += maxHp * 0.25f;
                Hud.Callout(Pos + Vector3.up * 2.8f, "SECOND WIND", Art.Hex("ff6a7a"), 1.1f);
                Fx.Glow(Pos + Vector3.up, Art.Hex("ffd34a"), 20, 0.8f, 2f, 0.12f, 1.2f);
                ImpactFlash.Spawn(Pos + Vector3.up, Art.Hex("ffd34a"), 1.6f, 0.15f, false);
            }

            if (hit && !h.isDot) Boons.OnDamaged(this, h.source);
            // A direct hit over 2 halves style, or cuts it to 75% with Stylebound.
            if (hit && !h.isDot && h.amount > 2 && style > 0)
            {
                if (StyleRank >= 3) Hud.Float(Pos + Vector3.up * 3f, "STYLE BROKEN", Art.Hex("ff6a6a"), 0.8f);
                style *= Has(Power.Stylebound) ? 0.75f : 0.5f;
            }
            // Weaver's Silk: sometimes a taken hit webs the attacker in place.
            if (hit && h.source && h.source != this && Has(Power.WeaversSilk) && Random.value < 0.3f)
            {
                // The web is a 1-damage hit applied straight to the attacker, carrying the root
                // and slow.
                h.source.Damage(new Hit { amount = 1f, source = this, root = 1.5f, slow = 0.4f, slowDur = 2f, element = Element.Frost, sfx = "trap" });
                Fx.Frost(h.source.Pos + Vector3.up, 12, 0.6f);
                Hud.Float(h.source.Pos + Vector3.up * (h.source.height + 0.5f), "WEBBED", Art.Hex("cfe8ff"), 0.9f);
            }

            if (hit && rig)
            {
                rig.flinch = 1;
                // Shake scales with damage as a fraction of max hp: 3× that fraction, clamped to
                // 0.12–0.6, so 10% gives 0.3. The hurt overlay uses 4×, 0.4 here, and is skipped
                // for DoTs.
                PixelCamera.Shake(Mathf.Clamp(h.amount / maxHp * 3f, 0.12f, 0.6f));
                if (!h.isDot) Hud.Hurt(Mathf.Clamp01(h.amount / maxHp * 4f));
            }
            return hit;
        }

        /// <summary>
        /// On a successful counter: a 0.15 s recover, at least 0.6 s of invulnerability, 25 energy,
        /// and the counter's remaining cooldown halved, with the kit told last.
        /// </summary>
        public void CounterFeedback(Color c, string text)
        {
            state = State.Recover; stateT = 0; stateDur = 0.15f;
            invuln = Mathf.Max(invuln, 0.6f);
            AddEnergy(25f);
            abilities[(int)SkillSlot.Counter].cdLeft *= 0.5f;
            Juice.SlowMo(0.3f, 0.25f);
            Juice.Hitstop(0.08f);
            PixelCamera.Shake(0.35f);
            Sfx.Play("parry", 1f, 0f);
            Hud.Callout(Pos + Vector3.up * 2.9f, "COUNTER!", Color.Lerp(c, Color.white, 0.3f), 1.8f);
            Fx.Ring(Pos, c, 0.5f, 28, 8f, true, 0.16f);
            Fx.Burst(Pos + Vector3.up, c, 24, 8f, 0.14f, 0.5f, 0.6f);
            ImpactFlash.Spawn(Pos + Vector3.up, c, 2.2f, 0.2f, true);
            Hud.Float(Pos + Vector3.up * 2.6f, text, c, 1.3f);
            kit.CounterEnd(true);
        }

        /// <summary>
        /// Reuses the object's TrailRenderer or adds one, then sets it to taper from full width and
        /// opacity to zero over time using the shared trail material.
        /// </summary>
        public TrailRenderer NeonTrail(GameObject go, Color c, float width, float time = 0.14f)
        {
            var tr = go.GetComponent<TrailRenderer>();
            if (!tr) tr = go.AddComponent<TrailRenderer>();
            tr.time = time;
            tr.startWidth = width; tr.endWidth = 0;
            tr.minVertexDistance = 0.12f;
            tr.sharedMaterial = trailMat;
            tr.startColor = new Color(c.r, c.g, c.b, 1);
            tr.endColor = new Color(c.r, c.g, c.b, 0);
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return tr;
        }

        static Mesh BoltMesh(float size)
        {
            // Meshes are cached by size in hundredths, so 0.18 maps to 18 and 0.181 shares it. A
            // cached mesh that has been destroyed fails the check and is rebuilt.
            int key = Mathf.RoundToInt(size * 100);
            if (boltMeshes.TryGetValue(key, out var m) && m) return m;
            var mb = new MeshBuilder();
            mb.Blob(Vector3.zero, Vector3.one * size, 3, 0.12f, false);
            m = mb.Build("bolt");
            boltMeshes[key] = m;
            return m;
        }
    }
}
