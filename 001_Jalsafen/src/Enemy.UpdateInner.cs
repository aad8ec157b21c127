/*
 * Runs one frame of an enemy's behaviour: cosmetic recoil and shake first, then a chain of early
 * exits (corpse, expired illusion, puppet, airborne, emerging, dead or paused, soul mode, stun,
 * knock roll, archetype takeovers), and finally a switch over the S states that fills in a desired
 * direction and a speed multiplier. The order of those exits matters: anything placed after an
 * exit is skipped on frames that take it. The cases share many timers that are counted down by the
 * frame delta, and attack permission is shared with other enemies through AttackTokens. Every path
 * that reaches the end goes through the rider multipliers, optionally NavGoal, and then ApplyMove;
 * the Lunge case moves the body itself and returns before that.
 */
using UnityEngine;
using Random = UnityEngine.Random;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Each `return` below ends the frame for this enemy, so a step placed after a return never
        /// runs while that branch holds.
        /// </summary>
        private void UpdateInner() {
            // When dt is zero, the timers below do not advance, and the dead-or-paused check
            // further down stops the AI for that frame.
            float dt = Time.deltaTime;
            // Recoil squash and stretch. A hit knocks the body down flat, then jiggles back to shape.
            if (squashT > 0f && visual && visual.childCount > 0) {
                Transform ch0 = visual.GetChild(0);
                // The child's rest scale is captured once, on the first squash, and each later
                // squash is applied relative to it; a scale change made to that child after the
                // capture is not picked up.
                if (!rigScaleSet) {
                    rigBaseScale = ch0.localScale;
                    rigScaleSet = true;
                }
                squashT -= dt;
                if (squashT <= 0f) {
                    ch0.localScale = rigBaseScale;
                }
                else {
                    // k runs from 0 to 1 as squashT drains, giving one full sine cycle damped by
                    // (1 - k); for example at k = 0.25, sin(π/2) = 1 and wobble = 0.75 ×
                    // squashAmt, at k = 0.5 it is 0, and it fades out toward k = 1.
                    float k = 1f - squashT / SquashDur;
                    float wobble = squashAmt * Mathf.Sin(k * Mathf.PI * 2f) * (1f - k);
                    // Snap to the pixel grid.
                    wobble = Mathf.Round(wobble * 25f) / 25f;
                    // After rounding to steps of 0.04, the wobble flattens y and widens x and z by
                    // 60% of that amount; with wobble 0.2 the scale becomes 1.12, 0.8, 1.12 times
                    // the rest scale.
                    ch0.localScale = new Vector3(rigBaseScale.x * (1f + wobble * 0.6f),
                        rigBaseScale.y * (1f - wobble),
                        rigBaseScale.z * (1f + wobble * 0.6f));
                }
            }
            // This check comes after the squash so a corpse still finishes its recoil; the corpse
            // is only advanced on frames where time moves.
            if (dt > 0f && dead) {
                CorpseTick(dt);
                return;
            }
            // Hit shake. A small sideways jitter on the body for about a tenth of a second.
            if (visual && visual.childCount > 0) {
                Transform b0 = visual.GetChild(0);
                if (hitShakeT > 0f) {
                    hitShakeT -= dt;
                    // s flips between 1 and -0.6 every 1/60 s of game time. The amplitude is
                    // min(0.09, hitShakeT × 0.6), so a 0.12 s shake starts at 0.072 and shrinks as
                    // the timer drains, and it is scaled up for bodies with a radius above 1.
                    float s = Mathf.Repeat(Time.time * 60f, 2f) < 1f ? 1f : -0.6f;
                    b0.localPosition = hitShakeDir * s * Mathf.Min(0.09f, hitShakeT * 0.6f) * Mathf.Max(1f, radius);
                }
                else if (b0.localPosition != Vector3.zero) {
                    // Don't snap the rig back to centre while a dead pose holds it.
                    if (!hr || !hr.deadPose) {
                        // Resetting only when the offset is non-zero avoids writing the transform
                        // every frame once the shake has ended.
                        b0.localPosition = Vector3.zero;
                    }
                }
            }
            // An illusion counts down a fixed lifetime and then kills itself through the normal
            // Die path, with hp forced to zero first.
            if (illusion) {
                illusionLife -= dt;
                if (illusionLife <= 0f) {
                    hp = 0f;
                    dead = true;
                    Die(this);
                    return;
                }
            }
            // LOD. A rig well away from the player is hidden; rechecked every half second or so.
            lodT -= dt;
            if (lodT <= 0f) {
                // The 0.5 to 0.6 s interval is randomised so that a crowd of enemies does not all
                // re-check visibility on the same frame.
                lodT = 0.5f + Random.value * 0.1f;
                // `rare` is always drawn: a couple per map, it signals what's nearby, where it is.
                bool off = !Player.I || (Player.I.Pos - Pos).sqrMagnitude > 2500f;
                // A far, non-rare body is hidden when it is puppeted and has not been hurt for 3
                // s, or when it is not puppeted and st is not Chase; near bodies and rares always
                // show.
                bool hide = off && !rare && (puppet
                    ? Time.time - lastHurtTime > 3f // Puppeted, but still unaware: no current to animate.
                    : st != S.Chase);
                // SetActive is called only when the current active flag disagrees with the wanted
                // one. A burrowed body is left alone so this check does not re-show a rig that
                // burrowing keeps hidden.
                if (visual && !burrowed && visual.gameObject.activeSelf == hide) {
                    visual.gameObject.SetActive(!hide);
                }
            }
            // An awake or rare creature keeps the kind's idle motion even off-screen.
            if (!asleep || rare || puppet) {
                // This runs before the puppet and air exits, so the idle motion plays even while
                // those branches take over the frame.
                KindFlair(Time.deltaTime);
            }
            if (puppet) {
                // A puppet skips everything below, including TickStatus and the state switch.
                PuppetTick(dt);
                return;
            }
            // While AirTick reports it is in the air, status effects still tick, but no AI or
            // movement runs.
            if (AirTick(dt)) {
                TickStatus(dt);
                return; // A hopping skirmisher's body is lifted; nothing it does in the air reads.
            }
            // The emergence runs ahead of the dead-or-paused check and returns each frame until it
            // finishes, so the body does nothing else while rising.
            if (emergeT > 0f && visual && visual.childCount > 0) {
                emergeT -= dt;
                // Rise in six whole steps rather than a smooth slide.
                float k = Mathf.Clamp01(emergeT / EmergeDur);
                // k counts down from 1 to 0 and is rounded up to a sixth; for example 0.55 × 6 =
                // 3.3 becomes 4, giving an offset of two thirds of height below rest.
                k = Mathf.Ceil(k * 6f) / 6f;
                visual.GetChild(0).localPosition = Vector3.down * height * k;
                if (Random.value < 0.4f) {
                    Fx.Dust(Pos, 1, 1.5f, Game.CurrentMapDust);
                }
                // On the last frame the offset is cleared and the rig squash values are set, so
                // the emergence ends with a squash that later code eases back to zero.
                if (emergeT <= 0f) {
                    visual.GetChild(0).localPosition = Vector3.zero;
                    if (hr) {
                        hr.squash = 0.6f;
                    }
                    if (sr) {
                        sr.squash = 1f;
                    }
                }
                return;
            }
            // Everything below needs time to be moving and the body to be alive.
            if (dt <= 0f || dead) {
                return;
            }
            if (soulMode != SoulMode.None) {
                // In soul mode, SoulTick takes over the frame before status effects or AI run.
                SoulTick(dt);
                return;
            }
            // Status ticks only here and in the airborne branch, so a stun or other status does
            // not advance during emergence, puppet or soul frames.
            TickStatus(dt);
            if (knockdownT > 0f) {
                // Getting back up from a knockdown.
                knockdownT -= dt;
                // Getting back up revives both rigs where present, and then forces a short attack
                // cooldown of at least 0.4 s so the first swing is not instant.
                if (knockdownT <= 0f) {
                    if (hr) {
                        hr.Revive();
                    }
                    if (wr) {
                        wr.Revive();
                    }
                    Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
                    if (hr) {
                        hr.squash = 0.8f;
                    }
                    atkCd = Mathf.Max(atkCd, 0.4f);
                }
            }
            if (poise > 0f) {
                // Poise drains at 14 per second and stops at zero.
                poise = Mathf.Max(0f, poise - dt * 14f);
            }
            if (staggerT > 0f) {
                staggerT -= dt;
                // Every third frame while staggered, a glow is spawned on a 0.4-unit circle above
                // the head, with the angle advancing at 8 radians per second.
                if (Time.frameCount % 3 == 0) {
                    float a = Time.time * 8f;
                    Fx.Glow(Pos + Vector3.up * (height + 0.25f) + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.4f,
                        Art.Hex("ffe08a"), 1, 0.02f, 0f, 0.09f, 0.25f);
                }
            }
            sleepCheck -= dt;
            // This uses the same 50-unit distance as the visibility check, but on a fixed
            // half-second interval.
            if (sleepCheck <= 0f) {
                sleepCheck = 0.5f;
                asleep = !Player.I || (Player.I.Pos - Pos).sqrMagnitude > 2500f;
            }
            // The return comes before the cooldown timers below are decremented, so atkCd,
            // specialAtkCd and bullCd stay frozen while the body sleeps.
            if (asleep && st != S.Chase && !rare) {
                SetAnim(0f);
                return;
            }
            // A rare one gives off a faint golden shimmer.
            if (rare && Random.value < 0.3f) {
                Fx.Magic(Pos + Vector3.up * height * 0.5f,
                    new Color(1f, 0.85f, 0.3f),
                    1, radius, TallyWalk, 0.1f);
            }
            if (kind == EnemyKind.MagmaSlime && Random.value < 0.25f) {
                Fx.Fire(Pos + Vector3.up * 0.6f, 1, 0.3f, TallyWalk, 0.14f);
            }
            if (kind == EnemyKind.FireImp && Random.value < 0.4f) {
                Fx.Fire(Pos + Vector3.up * TallyWalk, 1, 0.25f, 1f, 0.12f);
            }

            // Target can be null; every later use of tp in this method checks for that first.
            Player tp = Target;
            // Tick down the timers that drive the specials.
            atkCd -= dt;
            // Burrowers keep their special and rush cooldowns frozen.
            if (def.arch != Archetype.Burrow) {
                // For burrowers, specialAtkCd and bullCd stay untouched here.
                specialAtkCd -= dt;
                bullCd -= dt;
            }
            // A kamikaze out of its windup drops the swollen, glowing charge look.
            if (def.arch == Archetype.Kamikaze && st != S.Windup && visual && visual.localScale.x > 1.01f) {
                visual.localScale = Vector3.one;
                SetGlow(elite ? new Color(0.12f, 0.25f, 0.9f) : Color.black);
                if (spr) {
                    spr.cast = 0f;
                }
            }
            // Blink cools across the fight, not only while it's bracing, so a Blinker can't be pinned at melee range.
            if (blinkCd > 0f) {
                // blinkCd stops at zero or just below it, and ImpBlink is only allowed at zero or
                // below.
                blinkCd -= dt;
            }
            if (Stunned) {
                // A stunned body in Windup or Lunge is returned to Chase, and the tg object is
                // destroyed; then the body stands still for the frame.
                if (st == S.Windup || st == S.Lunge) {
                    // A stun cancels the attack. Clear its telegraph.
                    st = S.Chase;
                    if (tg) {
                        Object.Destroy(tg.gameObject);
                    }
                }
                SetAnim(0f);
                // ApplyMove still runs with a zero move while stunned, not just an early return.
                ApplyMove(Vector3.zero, dt);
                return;
            }
            if (rolling) {
                return; // KnockRoutine is driving this body; the state machine waits.
            }
            // RareTick runs only while there is a target and st is not Idle.
            if (rare && tp && st != S.Idle) {
                RareTick(dt, tp);
            }
            if (elite) {
                // The Orbiting affix ticks in every state; other affixes tick only outside Idle
                // and Return.
                if (affix == "Orbiting" || (st != S.Idle && st != S.Return)) {
                    AffixTick(dt, tp);
                }
            }
            // Flee and Totem bodies hand the whole frame to their own tick. A Burrow body does the
            // same outside Idle and Return; in those two states it surfaces if needed and falls
            // through to the shared switch.
            switch (def.arch) {
                case Archetype.Flee:
                    FleeTick(dt);
                    return;
                case Archetype.Totem:
                    TotemTick(dt, tp);
                    return;
                case Archetype.Burrow:
                    if (st != S.Idle && st != S.Return) {
                        BurrowTick(dt, tp);
                        return;
                    }
                    if (burrowed) {
                        Surface(false, true);
                    }
                    break;
            }
            // When BeyondHold returns true, it has taken over the frame.
            if (Beyond && BeyondHold(dt)) {
                return;
            }
            // Each case writes into desired and speedMul; a case that leaves desired at zero makes
            // the body stand still at the end.
            Vector3 desired = Vector3.zero;
            float speedMul = 1f;
            switch (st) {
                // Hold still sometimes, sniff, look around.
                case S.Idle: {
                    // After 6 s unhurt, a non-Ely body regains 6% of maxHp per second; a 100 hp
                    // body heals 6 hp/s and goes from empty to full in about 17 s.
                    if (hp < maxHp && !IsEly && Time.time - lastHurtTime > 6f) {
                        hp = Mathf.Min(maxHp, hp + maxHp * 0.06f * dt);
                    }
                    // Some of its time is spent doing its thing: the Magma Slime wallows and spits,
                    // the Yeti raises its arms.
                    idleActT -= dt;
                    if (idleActT <= 0f) {
                        // Every 2 to 5 s, a coin flip decides whether idleAct is on for the next
                        // stretch.
                        idleActT = Random.Range(2f, 5f);
                        idleAct = Random.value < 0.5f;
                    }
                    if (wr) {
                        // MoveTowards at 3 per second keeps the sniff value from jumping when
                        // idleAct flips or the body starts moving.
                        wr.sniff = Mathf.MoveTowards(wr.sniff, idleAct && vel.sqrMagnitude < 0.5f ? 1f : 0f, dt * 3f);
                    }
                    if (hr) {
                        hr.lookYaw = Mathf.Lerp(hr.lookYaw, idleAct ? Mathf.Sin(Time.time * 0.8f + radius * 7f) * 60f : 0f, 3f * dt);
                    }
                    // Scaling the chance by dt gives about 0.4 events per second, whatever the
                    // frame rate.
                    if (kind == EnemyKind.MagmaSlime && sr && Random.value < dt * 0.4f) {
                        sr.squash = 0.5f;
                        Fx.Fire(Pos + Vector3.up * 0.6f, 2, 0.15f, 1.6f, VesselLungeTime);
                    }
                    // At dt × 0.18, this fires roughly once every 5.5 s of eligible idle. The roar
                    // only plays when the player is within 20 units, since 400 is 20 squared.
                    if (kind == EnemyKind.Yeti && hr && idleAct && vel.sqrMagnitude < 0.5f && Random.value < dt * 0.18f) {
                        hr.Play(Pose.Raise, 0.7f);
                        Fx.Burst(Pos + Vector3.up * height * 0.7f, Art.Hex("eef4ff"), 8, 2.5f, 0.09f, 0.5f, 0.8f);
                        if (Player.I && (Player.I.Pos - Pos).sqrMagnitude < 400f) {
                            Snd("roar", 0.15f, 0.08f);
                        }
                    }
                    wanderT -= dt;
                    if (wanderT <= 0f) {
                        wanderT = Random.Range(2.5f, 6f);
                        // The wander point is within 4 units of home, not of the current position,
                        // so wandering stays around the spawn point.
                        Vector2 c2 = Random.insideUnitCircle * 4f;
                        // No wandering into town, off walkable ground or, under nav, through a wall.
                        wanderTarget = home + new Vector3(c2.x, 0f, c2.y);
                        if (World.InSafeZone(wanderTarget) || !World.Walkable(wanderTarget)
                            || (Nav.SafeOn && !Nav.LineOpen(Pos, wanderTarget, navSize))) {
                            // A rejected point becomes the current position, so the body simply
                            // stays where it is until the next pick.
                            wanderTarget = Pos;
                        }
                    }
                    // The body walks only while more than 0.5 units from the wander point; a point
                    // exactly at the world origin is treated as unset.
                    if ((wanderTarget - Pos).magnitude > 0.5f && wanderTarget != Vector3.zero) {
                        desired = wanderTarget - Pos;
                        speedMul = VesselBlowTime;
                    }
                    if (tp) {
                        float sr2 = SightR(tp);
                        Vector3 to = tp.Pos - Pos;
                        // A target inside SightR turns the body aggressive only if CanJoinFight
                        // allows it.
                        if (to.magnitude < sr2 && CanJoinFight()) {
                            Aggro();
                        }
                    }
                    break;
                }
                case S.Chase: {
                    // Squash and crouch left over from an attack ease back to zero at 6 per second
                    // while chasing.
                    if (hr && hr.squash > 0f) {
                        hr.squash = Mathf.MoveTowards(hr.squash, 0f, dt * 6f);
                    }
                    if (wr && wr.crouch > 0f) {
                        wr.crouch = Mathf.MoveTowards(wr.crouch, 0f, dt * 6f);
                    }
                    if (wr) {
                        wr.sniff = 0f;
                    }
                    if (!tp) {
                        // While the player is stealthed, the body stays in Chase but stands still,
                        // with no search timer running.
                        if (Player.Stealthed) {
                            desired = Vector3.zero;
                        }
                        else if (World.InSafeZone(lastSeen) || (Player.I && World.InSafeZone(Player.I.Pos))) {
                            // Don't recruit the pack to walk into town on a fresh trail.
                            searching = false;
                            st = S.Return;
                        }
                        else {
                            // The search starts once with a 4 s budget and walks toward lastSeen;
                            // when it runs out, st goes to Return.
                            if (!searching) {
                                searching = true;
                                searchT = 4f;
                            }
                            searchT -= dt;
                            desired = lastSeen - Pos;
                            desired.y = 0f;
                            if (desired.magnitude < TallyWalk) {
                                // Near lastSeen, the body circles the spot. The tiny forward term
                                // keeps the cross product non-zero when desired has zero length,
                                // because normalizing a zero vector in Unity gives zero.
                                desired = Vector3.Cross(Vector3.up, desired.normalized + Vector3.forward * 0.01f) * 0.4f;
                            }
                            if (hr) {
                                hr.lookYaw = Mathf.Sin(Time.time * 2.5f + radius * 5f) * 70f;
                            }
                            if (searchT <= 0f) {
                                searching = false;
                                st = S.Return;
                            }
                        }
                    }
                    else {
                        searching = false;
                        // lastSeen is refreshed every frame the target is valid, so a lost target
                        // is searched for at its last known position.
                        lastSeen = tp.Pos;
                        // Back off too far from spawn and give up, so a fight can't drag the pack all over the map.
                        float fromHome = (Pos - home).magnitude;
                        // sinceBack measures time since the later of the last hit taken and the
                        // last fight time.
                        float sinceBack = Time.time - Mathf.Max(lastHurtTime, lastFightT);
                        // On the overworld the leash is tighter; elsewhere the chase runs longer.
                        bool tether = World.Map == MapId.LumenVale && !rare;
                        float tetherY = tether ? 2f : 3f;
                        float tetherFrac = tether ? 1.15f : 1.6f;
                        float tetherAge = tether ? 4f : 8f;
                        // With leashR 10 on LumenVale (non-rare), the body breaks off at once
                        // beyond 20 units from home, or beyond 11.5 after 4 quiet seconds.
                        // Elsewhere the limits are 30 units, or 16 after 8 quiet seconds.
                        if (fromHome > leashR * tetherY || (fromHome > leashR * tetherFrac && sinceBack > tetherAge)) {
                            st = S.Return;
                            giveUpT = Time.time + 6f;
                        }
                        else {
                            Vector3 to = tp.Pos - Pos;
                            to.y = 0f;
                            float dist = to.magnitude;
                            if (panicT > 0f) {
                                // After a heavy hit, flinch back rather than wading on.
                                panicT -= dt;
                                // The panic move heads straight away from the target, with a
                                // sideways sine sway of up to 0.6 whose phase is offset by radius
                                // so a group does not sway in step.
                                desired = -to.normalized + Vector3.Cross(Vector3.up, to.normalized) * Mathf.Sin(Time.time * 6f + radius * 9f) * 0.6f;
                                speedMul = 1.25f;
                                if (Random.value < 0.1f) {
                                    Fx.Dust(Pos, 1, 1.5f, Game.CurrentMapDust);
                                }
                            }
                            else if (Beyond) {
                                BeyondChase(tp, to, dist, dt, ref desired, ref speedMul);
                            }
                            else {
                                if (def.arch == Archetype.Ranged || def.arch == Archetype.Support) {
                                    TryDodge(dt);
                                    if ((kind == EnemyKind.GoblinArcher || kind == EnemyKind.GoblinBomber || kind == EnemyKind.Wraith
                                        || kind == EnemyKind.Shaman) && dist < 2.6f && hopCd <= 0f && !rare) {
                                        hopCd = Random.Range(3.5f, 5.5f);
                                        Vector3 hop = -to.normalized + Vector3.Cross(Vector3.up, to.normalized) * Random.Range(-0.5f, 0.5f);
                                        // No hop into a wall; without room it keeps to the ground.
                                        if (!Nav.SafeOn || LeapRoom(ref hop)) {
                                            // A body with hr hover above zero gets a 14-unit
                                            // sideways shove with a magic effect instead of a
                                            // jump. The effect uses Arcane colour in place of
                                            // Physical.
                                            if (hr && hr.hover > 0f) {
                                                // Ghostly: slide sideways off the player rather than leaping.
                                                knockVel += hop.normalized * 14f;
                                                Fx.Magic(Pos + Vector3.up, Elements.Color(def.element == Element.Physical ? Element.Arcane : def.element), 8, 0.4f, 1f, 0.1f);
                                            }
                                            else {
                                                // The airborne setup starts the jump just above the
                                                // ground, with an upward speed of 7.5 and a 9-unit
                                                // push away from the target; AirTick takes over the
                                                // following frames.
                                                airborne = true;
                                                hopping = true;
                                                airHits = 0;
                                                airY = 0.01f;
                                                airVy = 7.5f;
                                                knockVel += hop.normalized * 9f; // carries it back from the player as it goes up
                                                if (hr) {
                                                    hr.Play(Pose.Raise, 0.3f); // the arms cross and flare as it takes off
                                                }
                                            }
                                            Fx.Dust(Pos, 6, 2.5f, Game.CurrentMapDust);
                                            Snd("dash", 0.3f, 0.08f);
                                            // This break leaves the switch early, so there is no
                                            // strafing, support positioning or attack this frame;
                                            // desired stays zero and only knockVel carries the
                                            // body.
                                            break;
                                        }
                                    }
                                    // Re-pick a lateral line every second or so, so the archers don't orbit in unison.
                                    repathT -= dt;
                                    if (repathT <= 0f) {
                                        repathT = Random.Range(0.8f, 1.6f);
                                        // The strafe runs perpendicular to the target line, on a
                                        // side picked at random, so each archer keeps a side for
                                        // its 0.8 to 1.6 s interval.
                                        strafe = Random.value < 0.5f ? Vector3.Cross(Vector3.up, to.normalized) : -Vector3.Cross(Vector3.up, to.normalized);
                                    }
                                    // These ranged bodies hold a band of 6 to 8.5 units: beyond it
                                    // they close in, inside 6 they back off with some strafe, and
                                    // inside the band they only strafe.
                                    if (dist > 8.5f) {
                                        desired = to;
                                    }
                                    else if (dist < 6f) {
                                        desired = -to.normalized + strafe * 0.5f;
                                    }
                                    else {
                                        desired = strafe;
                                    }
                                    // Nav may pick a post to hold instead.
                                    if (NavPostDesired(tp, dist, 6f, 8.5f, out Vector3 postPull)) {
                                        desired = postPull; // overrides the strafe above
                                    }
                                    if (def.arch == Archetype.Support) {
                                        // Stay behind the toughest nearby fighter. Falls back to the battle line if none is near.
                                        Enemy hurt = null;
                                        float hurtness = 0f;
                                        // Candidates are live, engaged, non-support allies within
                                        // 12 units. The score is maxHp minus 5 per unit of
                                        // distance, and only positive scores count: a 40 hp ally
                                        // at 10 units scores -10 and is skipped, and an 80 hp ally
                                        // at 4 units scores 60.
                                        foreach (Enemy e in Active) {
                                            if (e == this || e.dead || e.def.arch == Archetype.Support || e.st == S.Idle || e.st == S.Return) {
                                                continue;
                                            }
                                            if ((e.Pos - Pos).sqrMagnitude > 144f) {
                                                continue; // 12 units - don't cross the room for one goblin
                                            }
                                            float score = e.maxHp - (e.Pos - Pos).magnitude * 5f;
                                            if (score > hurtness) {
                                                hurtness = score;
                                                hurt = e;
                                            }
                                        }
                                        if (hurt) {
                                            Vector3 onTarget = hurt.Pos - tp.Pos;
                                            onTarget.y = 0f;
                                            // Stand on the far side of the target from the player.
                                            Vector3 spot = hurt.Pos + onTarget.normalized * (hurt.radius + radius + 1.5f);
                                            if (Nav.SafeOn) {
                                                // Under nav, ClampTeleport pulls the spot back from
                                                // the ally's position toward somewhere this body's
                                                // navSize can stand.
                                                spot = Nav.ClampTeleport(hurt.Pos, spot, navSize);
                                            }
                                            Vector3 toSpot = spot - Pos;
                                            toSpot.y = 0f;
                                            // Within 0.6 units of the spot, the support stops
                                            // instead of jittering around it.
                                            if (toSpot.magnitude > 0.6f) {
                                                desired = toSpot;
                                                speedMul = 1f;
                                            }
                                            else {
                                                desired = Vector3.zero;
                                            }
                                        }
                                    }
                                    // Ranged and support bodies move at 0.9 of full speed inside 6
                                    // units and 0.75 beyond, scaled by navPostMul.
                                    speedMul = (dist < 6f ? 0.9f : 0.75f) * navPostMul;
                                    if (kind == EnemyKind.FireImp && dist < 4f && blinkCd <= 0f) {
                                        ImpBlink(tp); // flames vanish into the dark and reappear close
                                    }
                                    // FrostNova ends the case with a break, so no attack start
                                    // runs on the same frame.
                                    if (kind == EnemyKind.IceWisp && dist < 3.2f && atkCd <= 0f) {
                                        FrostNova();
                                        break;
                                    }
                                }
                                else if (kind == EnemyKind.Salamander && dist < 10f && circleT < 3.2f) {
                                    // Circle at range, leaving a flame line, holding the orbit at about five units.
                                    circleT += dt;
                                    // The radial term pulls toward a 5-unit orbit: at 8 units, (8
                                    // - 5) × 0.6 = 1.8 is clamped to 1 and pulls the body in; at 4
                                    // units it gives -0.6 and pushes it out.
                                    desired = Vector3.Cross(Vector3.up, to.normalized) * circleDir + to.normalized * Mathf.Clamp((dist - 5f) * 0.6f, -1f, 1f);
                                    speedMul = 1.15f;
                                    trailT -= dt;
                                    // Flame fields are laid only during the first 2.3 s of the 3.2
                                    // s circling budget, and at most once per SquashDur interval.
                                    if (trailT <= 0f && circleT < 2.3f) {
                                        trailT = SquashDur;
                                        GroundField.Spawn(Pos, 0.9f, dmg * 0.5f, 4.5f, Element.Fire, Team.Enemy, this);
                                    }
                                    if (Random.value < 0.4f) {
                                        Fx.Fire(Pos + Vector3.up * 0.3f, 1, VesselLungeTime, 0.8f, 0.14f);
                                    }
                                    // While circling, the Salamander skips the attack logic below
                                    // through this break.
                                    break;
                                }
                                // While the attack cools, melee bodies circle just past their reach.
                                else if (atkCd > 0.3f && (dist < attackRange + 2.5f || NavHolds(dist))
                                    && (def.arch == Archetype.Slam || def.arch == Archetype.Lunge || def.arch == Archetype.MeleeEnrage)
                                    && kind != EnemyKind.Rimeguard) { // The Rimeguard walks straight in.
                                    strafeSwapT -= dt;
                                    if (strafeSwapT <= 0f) {
                                        // The strafe direction is re-rolled at random intervals so
                                        // a ring of melee bodies does not all turn the same way at
                                        // once.
                                        strafeSwapT = Random.Range(TallyWalk, 2.8f);
                                        strafeDir = Random.value < 0.5f ? 1f : -1f;
                                    }
                                    bool holding = Time.time < tokenWaitUntil;
                                    // A body waiting on a token holds further out; with
                                    // attackRange 2 and holding, reach is 3.8, so at 3 units the
                                    // radial term is clamp(-0.8 × 0.8) = -0.64 and it steps back.
                                    float reach = attackRange + (holding ? 1.8f : 0.6f);
                                    desired = Vector3.Cross(Vector3.up, to.normalized) * strafeDir * (holding ? 0.7f : 1f)
                                        + to.normalized * Mathf.Clamp((dist - reach) * 0.8f, -1f, 1f);
                                    speedMul = holding ? 0.4f : EmergeDur; // slower than a walk: they're waiting, not closing
                                    // RingDesired may adjust desired and speedMul through the ref
                                    // parameters after the circling move is built.
                                    RingDesired(tp, to, dist, holding, ref desired, ref speedMul);
                                }
                                else {
                                    // A NaN flankAngle means none has been chosen; once picked it
                                    // stays in -65 to 65 degrees for later approaches.
                                    if (float.IsNaN(flankAngle)) {
                                        flankAngle = Random.Range(-65f, 65f);
                                    }
                                    float flank = Mathf.Clamp01((dist - attackRange - 1f) / 7f);
                                    // The flank angle fades out on the way in: with angle 40 and
                                    // attackRange 2, at 6.5 units flank = 0.5 and the approach is
                                    // turned 20 degrees; at 3 units or closer it heads straight
                                    // in.
                                    desired = Quaternion.Euler(0f, flankAngle * flank, 0f) * to;
                                }
                                // inReach counts the target's radius, so large targets are hit
                                // from further out.
                                bool inReach = dist <= attackRange + tp.radius;
                                if (atkCd <= 0f) {
                                    // Within attackRange + 6, a body that cannot get a token puts
                                    // its attack off; tokenWaitUntil is what makes the strafe case
                                    // above hold back further.
                                    if ((inReach || dist < attackRange + 6f) && !AttackTokens.Free(this)) {
                                        // Over the cap: back off for a short while rather than holding the swing.
                                        atkCd = Random.Range(TallyWalk, 2.2f);
                                        tokenWaitUntil = Time.time + atkCd;
                                        // The strafe side is only re-rolled when its swap timer
                                        // had already run out; either way, the timer is pushed to
                                        // half a second past the new cooldown.
                                        if (strafeSwapT <= 0f) {
                                            strafeDir = Random.value < 0.5f ? 1f : -1f;
                                        }
                                        strafeSwapT = atkCd + 0.5f;
                                        break;
                                    }
                                    // The special goes first; a plain attack only from within reach, and a ranged
                                    // shot only along an open line.
                                    if (SpecialAttack(tp, dist)) {
                                        AttackTokens.Take(this);
                                    }
                                    else if (inReach && (def.arch != Archetype.Ranged || !Nav.On
                                        || Nav.LineOpen(Pos, tp.Pos, NavSize.S, !World.MaskBlocksShots, true))) {
                                        StartAttack(tp, false);
                                        AttackTokens.Take(this);
                                    }
                                }
                            }
                        }
                    }
                    break;
                }
                case S.Windup:
                    // t counts up from the windup start; the visual ramps below are all written as
                    // fractions of fixed times in seconds.
                    t += dt;
                    // Flash a warning once, just under a third of a second before the strike.
                    if (!tellShown && tg) {
                        float left = tg.TimeLeft;
                        // The warning fires at most once per windup: tellShown latches on the
                        // first frame with 0 to 0.28 s of tg time left.
                        if (left > 0f && left < 0.28f) {
                            tellShown = true;
                            // Slam and Lunge archetypes, rares and elites get the larger flash and
                            // the crit sound.
                            bool heavy = def.arch == Archetype.Slam || def.arch == Archetype.Lunge || rare || elite;
                            ImpactFlash.Spawn(Pos + Vector3.up * height * 0.85f + transform.forward * radius * 0.6f,
                                Color.Lerp(Color.white, TgColor, 0.3f), heavy ? 0.9f : 0.5f, 0.12f, false);
                            if (heavy) {
                                Snd("crit", 0.18f, 0.05f);
                            }
                        }
                    }
                    // A ranged enemy draws and holds the bow through the whole windup, not just the last instant.
                    if (hr) {
                        if (def.arch == Archetype.Ranged) {
                            hr.swing = -1f;
                            hr.aim = 1f;
                            // Draw the string back over time, so the bow reads as loading rather than snapping tight.
                            hr.draw = Mathf.Clamp01(t / 0.65f);
                        }
                        else {
                            hr.swing = Mathf.Clamp01(t / 0.9f);
                        }
                    }
                    if (wr) {
                        // wr's crouch is full after 0.4 s, while its lunge lean tops out at 0.4
                        // after EmergeDur.
                        wr.lunge = Mathf.Clamp01(t / EmergeDur) * 0.4f;
                        wr.crouch = Mathf.Clamp01(t / 0.4f);
                        if (Time.frameCount % 6 == 0) {
                            Fx.Dust(Pos - transform.forward * radius, 1, 2f, Game.CurrentMapDust);
                        }
                    }
                    if (hr && def.arch != Archetype.Ranged && def.arch != Archetype.Support) {
                        hr.squash = Mathf.Clamp01(t / 0.6f) * 0.5f;
                    }
                    if (sr) {
                        sr.squash = Mathf.Clamp01(t / 0.6f);
                    }
                    if (wsp) {
                        wsp.cast = Mathf.Clamp01(t / 0.6f);
                    }
                    if (def.arch == Archetype.Kamikaze) {
                        // A kamikaze grows to 1.45 times its size over 0.9 s, and its flash rate
                        // climbs from 4 to 18 cycles per second as k rises; Chase later resets
                        // this look.
                        float k = Mathf.Clamp01(t / 0.9f);
                        if (visual) {
                            visual.localScale = Vector3.one * (1f + k * 0.45f);
                        }
                        // Flash faster as the charge builds.
                        SetGlow(Mathf.Repeat(t * (4f + k * 14f), 1f) < 0.5f ? Elements.Color(def.element) * 2f : Color.black);
                        if (spr) {
                            spr.cast = k;
                        }
                    }
                    if (spr) {
                        spr.cast = Mathf.Clamp01(t / 0.6f);
                    }
                    // The body faces lockDir each frame instead of turning to follow the target.
                    transform.rotation = Quaternion.LookRotation(lockDir);
                    if (!tg) {
                        // Windup was cancelled mid-cast (stun / target lost). End cleanly rather than
                        // spinning forever and idling a strike whose telegraph is already gone.
                        st = S.Recover;
                        // Resetting t lets the Recover case time its own animation from zero.
                        t = 0f;
                    }
                    break;
                case S.Lunge: {
                    t += dt;
                    // A Boar's charge lasts; everyone else's strike snaps.
                    float lungeT = kind == EnemyKind.Boar ? 0.38f : SquashDur;
                    // Speed is LungeLenUsed divided by the lunge time, so each lunge covers that
                    // length; a 3-unit Boar charge over 0.38 s runs at about 7.9 units per second.
                    vel = lockDir * (LungeLenUsed / lungeT);
                    if (kind == EnemyKind.Boar && Time.frameCount % 2 == 0) {
                        Fx.Dust(Pos, 3, 3f, Game.CurrentMapDust);
                    }
                    // Only allies that touch this body within 0.3 units and are ahead of lockDir
                    // are shoved. Each is pushed sideways away from the charge line plus a little
                    // forward; bosses and rares are never moved.
                    if (kind == EnemyKind.Boar || kind == EnemyKind.Rimeguard || rareId == RareId.Bristleback) {
                        // Shove aside the smaller allies standing in the charge's path.
                        foreach (Enemy e in Active) {
                            if (e == this || e.dead || e.isBoss || e.rare) {
                                continue;
                            }
                            Vector3 abEly = e.Pos - Pos;
                            abEly.y = 0f;
                            if (abEly.sqrMagnitude > (radius + e.radius + 0.3f) * (radius + e.radius + 0.3f)
                                || Vector3.Dot(abEly, lockDir) < 0f) {
                                continue;
                            }
                            Vector3 saEly = Vector3.Cross(Vector3.up, lockDir);
                            if (Vector3.Dot(saEly, abEly) < 0f) {
                                saEly = -saEly;
                            }
                            e.knockVel += (saEly * 0.8f + lockDir * 0.4f) * RmWideAfter;
                            // The shake is only started on allies that are not already shaking, so
                            // a long charge does not restart it every frame.
                            if (e.hitShakeT <= 0f) {
                                e.hitShakeT = 0.12f;
                                e.hitShakeDir = saEly;
                                Fx.Dust(e.Pos, 5, 2.5f, Game.CurrentMapDust);
                            }
                        }
                    }
                    if (kind == EnemyKind.Rimeguard) {
                        // Shield up into it, and a trail of cold along the ground.
                        if (Time.frameCount % 2 == 0) {
                            Fx.Frost(Pos + Vector3.up * 0.4f, 2, 0.5f);
                        }
                        if (hr && hr.CurrentPose != Pose.Block) {
                            hr.Play(Pose.Block, 0.4f);
                        }
                    }
                    Player tpr = Player.I;
                    // lungeHit lets each lunge damage at most once, and the contact test uses
                    // Player.I, whatever tp is.
                    if (!lungeHit && tpr && !tpr.dead && (tpr.Pos - Pos).magnitude < radius + tpr.radius + 0.3f) {
                        lungeHit = true;
                        // A slash arc on the bite, drawn as the hit lands.
                        if (wr) {
                            SlashFx.Spawn(Pos, lockDir, 1.1f * Mathf.Max(1f, radius),
                                100f, Color.Lerp(TgColor, Color.white, 0.4f), 1f,
                                0.1f, height * 0.6f, 0f);
                        }
                        if (kind == EnemyKind.Rimeguard) {
                            // Each kind passes its own knockback and last DealDamage argument:
                            // Rimeguard uses RmWideAfter and 0.5, Boar 11 and 0.5, and the rest 6
                            // and 0.
                            DealDamage(tpr, dmg, lockDir, RmWideAfter, 0.5f);
                            Fx.Frost(tpr.Pos + Vector3.up, 14, 0.6f);
                            ImpactFlash.Spawn(tpr.Pos + Vector3.up, Elements.Color(Element.Frost), TallyWalk, 0.12f, true);
                            PixelCamera.Shake(0.25f);
                            Snd("block", 0.8f, 0.08f);
                        }
                        else if (kind == EnemyKind.Boar) {
                            DealDamage(tpr, dmg, lockDir, 11f, 0.5f);
                            PixelCamera.Shake(0.3f);
                            ImpactFlash.Spawn(tpr.Pos + Vector3.up, Art.Hex("ffe2b0"), TallyWalk, 0.12f, true);
                        }
                        else {
                            DealDamage(tpr, dmg, lockDir, 6f, 0f);
                        }
                    }
                    if (wr) {
                        wr.lunge = 1f;
                    }
                    if (kind == EnemyKind.FrostWolf && Time.frameCount % 2 == 0) {
                        Fx.Frost(Pos + Vector3.up * 0.5f, 2, 0.3f);
                    }
                    if (kind == EnemyKind.FrostWolf && Time.frameCount % 6 == 0) {
                        // Every sixth frame, a FrostWolf's lunge leaves a small frost field that
                        // slows by 0.4 and deals 10% of dmg.
                        GroundField f = GroundField.Spawn(Pos, 0.9f, dmg * 0.1f, 2.5f, Element.Frost, Team.Enemy, this);
                        f.slow = 0.4f;
                    }
                    if (t >= lungeT) {
                        vel = Vector3.zero;
                        if (rareId == RareId.Bristleback) {
                            Fx.Dust(Pos, 14, 5f, Game.CurrentMapDust);
                            Fx.Ring(Pos, Art.Hex("e0c8a0"), 0.6f, 20, 6f, false, VesselLungeTime);
                            ImpactFlash.Spawn(Pos + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1.6f, 0.14f, true);
                            Snd("boom", 0.5f, 0.08f);
                            PixelCamera.Shake(0.25f);
                            // At the end of a Bristleback's charge, everything Combat.Circle finds
                            // within 2.6 units takes 60% of dmg, pushed outward from the landing
                            // point.
                            Combat.Circle(Pos, 2.6f, Team.Enemy, u => DealDamage(u, dmg * 0.6f, u.Pos - Pos, 8f, 0.3f));
                        }
                        if (wr) {
                            wr.crouch = 0f;
                        }
                        // A last lunge that missed ends in a stumble.
                        if (!lungeHit && lungesLeft <= 0) {
                            knockVel += lockDir * 5f;
                            Fx.Dust(Pos, 8, 3f, Game.CurrentMapDust);
                            if (wr) {
                                wr.flinch = 1f;
                            }
                            if (hr) {
                                hr.flinch = 1f;
                            }
                            stumbleT = 0.45f;
                        }
                        if (lungesLeft > 0 && tp) {
                            // Chained lunges call StartAttack again with lungesLeft one lower,
                            // until it reaches zero and the body recovers.
                            lungesLeft--;
                            StartAttack(tp, true);
                        }
                        else {
                            st = S.Recover;
                            t = 0f;
                        }
                    }
                    // The lunge moves the body itself, against the walls, and skips the walk below.
                    Vector3 toL = vel * dt;
                    if (Nav.SafeOn) {
                        // The body is moved here through World.Move or World.Resolve, and the
                        // early return skips the speed riders, NavGoal and ApplyMove below.
                        transform.position = World.Move(Pos, toL, radius, out _);
                    }
                    else {
                        transform.position = World.Resolve(Pos + toL, radius);
                    }
                    return;
                }
                case S.Recover: {
                    // Ease a squash left over from the lunge back to round.
                    if (hr && hr.squash > 0f) {
                        hr.squash = Mathf.MoveTowards(hr.squash, 0f, dt * 6f);
                    }
                    t += dt;
                    if (hr) {
                        // A slam follows through briefly; the aim drops shortly after.
                        hr.swing = t < 0.3f && def.arch == Archetype.Slam ? 1f + t * RmLaneWide : -1f;
                        if (t > VesselLungeTime) {
                            hr.aim = 0f;
                        }
                    }
                    if (wr) {
                        wr.lunge = Mathf.MoveTowards(wr.lunge, 0f, dt * 4f);
                    }
                    if (sr) {
                        sr.squash = Mathf.MoveTowards(sr.squash, 0f, dt * 4f);
                    }
                    if (wsp) {
                        wsp.cast = Mathf.MoveTowards(wsp.cast, 0f, dt * 3f);
                    }
                    if (t >= RecoverTime) {
                        st = S.Chase;
                        // After RecoverTime, the next cooldown is 0.9 to 1.9 s; Swift and rare
                        // multiply it by 0.7 each, so a rare Swift elite waits 0.49 times as long.
                        atkCd = Random.Range(0.9f, 1.9f) * (affix == "Swift" ? 0.7f : 1f) * (rare ? 0.7f : 1f);
                        if (hr) {
                            hr.swing = -1f;
                        }
                    }
                    break;
                }
                case S.Return: {
                    desired = home - Pos;
                    // The Return case walks home at 1.15 of normal speed.
                    speedMul = 1.15f;
                    // Don't stroll around in the middle of town - steer around it.
                    if (desired.sqrMagnitude > 4f && World.InSafeZone(Pos + desired.normalized * Mathf.Min(6f, desired.magnitude))) {
                        Vector3 o = Pos - World.SafeCenter;
                        o.y = 0f;
                        // o is the flat direction away from SafeCenter, with Vector3.back used
                        // when the body stands on the centre itself.
                        o = o.sqrMagnitude > 0.01f ? o.normalized : Vector3.back;
                        Vector3 side = Vector3.Cross(Vector3.up, o);
                        if (Vector3.Dot(side, desired) < 0f) {
                            side = -side;
                        }
                        // The side direction is chosen to agree with the way home, and an outward
                        // part is added; the move length is kept at least 2.
                        desired = (side + o * VesselBlowTime) * Mathf.Max(2f, desired.magnitude);
                    }
                    if (tp) {
                        Vector3 to = tp.Pos - Pos;
                        // A returning body re-engages at 90% of sight range and starts with a 0.4
                        // s rush.
                        if (to.magnitude < SightR(tp) * 0.9f && CanJoinFight()) {
                            st = S.Chase;
                            rushT = 0.4f;
                            break;
                        }
                    }
                    // Within 1 unit of home, the body goes back to Idle.
                    if (desired.magnitude < 1f) {
                        st = S.Idle;
                    }
                    break;
                }
            }

            // Movement is planar; any height difference in the targets is dropped here.
            desired.y = 0f;
            if (howlT > 0f) {
                howlT -= dt;
                // The riders below multiply together: a howling, rushing, bull-rushing chaser
                // moves at 1.35 × 1.45 × 2.3, about 4.5 times its base multiplier.
                speedMul *= 1.35f; // the pack rallies toward the fight
            }
            if (stumbleT > 0f) {
                // Off after a heavy hit: barely moves, and no more lunges until it clears.
                stumbleT -= dt;
                speedMul *= 0.3f;
                // The stumble keeps atkCd at VesselLungeTime or more, so no attack starts until
                // the stumble clears.
                atkCd = Mathf.Max(atkCd, VesselLungeTime);
            }
            // rushT only counts down while st is Chase, so a rush granted in another state waits
            // until the chase starts.
            if (rushT > 0f && st == S.Chase) {
                // The burst that carries it onto whoever disturbed it, instead of a slow walk nobody outruns.
                rushT -= dt;
                speedMul *= 1.45f;
                if (Time.frameCount % 4 == 0) {
                    Fx.Dust(Pos, 1, 1.5f, Game.CurrentMapDust);
                }
            }
            if (bullRushT > 0f) {
                bullRushT -= dt;
                if (st == S.Chase) {
                    speedMul *= 2.3f;
                    if (hr) {
                        hr.lean = Mathf.Max(hr.lean, 0.5f); // bodies low, head down, into it
                    }
                    if (Time.frameCount % 2 == 0) {
                        Fx.Dust(Pos, 2, 2.5f, Game.CurrentMapDust);
                    }
                }
                else {
                    // Leaving Chase cancels a bull rush at once, and the lean is cleared on the
                    // same frame.
                    bullRushT = 0f;
                }
                if (bullRushT <= 0f && hr) {
                    hr.lean = 0f;
                }
            }
            if (empowerT > 0f) {
                // empowerT and wardT are only counted down here.
                empowerT -= dt;
                if (Random.value < 0.08f) {
                    Fx.Fire(Pos + Vector3.up * height, 1, VesselLungeTime, 0.8f, 0.1f);
                }
            }
            if (wardT > 0f) {
                wardT -= dt;
            }
            // Under nav, turn where this one wants to be into where to walk.
            if (Nav.On) {
                // NavGoal turns the desired direction into a walkable step under nav; it can
                // receive a zero vector when the case wants to stand still.
                desired = NavGoal(tp, desired, dt);
            }
            // The direction is normalized, so any desired longer than 0.1 units moves at full
            // speed × speedMul × SpeedMul; for example speed 4 with multipliers 1.15 and 1 gives
            // 4.6 units per second.
            Vector3 toMove = desired.sqrMagnitude > 0.01f ? desired.normalized * speed * speedMul * SpeedMul : Vector3.zero;
            if (st == S.Windup) {
                // The Windup case normally reaches here with desired still zero, but a NavGoal
                // result could be non-zero, so the move is forced to zero to hold the body in
                // place while it telegraphs.
                toMove = Vector3.zero;
            }
            // ApplyMove is the shared mover; in this method, only the Lunge case moves the body
            // without it.
            ApplyMove(toMove, dt);
        }
    }
}
