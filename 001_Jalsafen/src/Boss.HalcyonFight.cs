/*
 * Holds the boss's amber attack coroutines and the per-frame logic of a dais fight with a turning
 * lit half and a closing dome. HalcyonFrame is the per-frame entry: it pins the boss to the arena
 * centre, calls HalFightBegin or HalFightEnd once on each change of fighting state, and runs
 * HalFightTick while the fight lasts. HalFightTick advances the spin angle, drives the turn,
 * dome-closing and dome ticks, applies stake cracks from the network, sets the damage multiplier,
 * and publishes angle, flags and a global shader vector. Replicas take angle and flags from the
 * host through HalFollowRemote. Inside the dome, HalDomeTick runs a six-second judgement cycle
 * against sanctum circles chosen by HalNextCircles.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Jalsafen
{
    public partial class Boss : Unit
    {
        IEnumerator AmberSlam(Player p)
        {
            busy = true;
            // Phase 3 slams twice; every other phase slams once.
            int count = phase == 3 ? 2 : 1;
            // A null p passes the dead check, so the loop then continues only while HasMark(p)
            // holds.
            for (int i = 0; i < count && HasMark(p) && (!p || !p.dead); i++)
            {
                Vector3 c = Mark(p);
                // Y is zeroed so the boss turns only about the vertical axis; the size check skips
                // LookRotation when the mark is within 0.1 units.
                var look = c - Pos; look.y = 0f;
                if (look.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(look);
                bool done = false;
                float time = 1.05f * Speed;
                // The wait loop below ends only through this callback, so the slam lands when this
                // circle finishes.
                Telegraph.Circle(c, 3.4f, time, TgCol, () => done = true, this, null).cancelOnStun = false;
                for (int k = 0; k < 6; k++)
                {
                    float ang = k / 6f * Mathf.PI * 2f;
                    // Six ring circles at 60° steps, 5.2 out: k = 1 gives angle π/3 and offset
                    // (2.6, 0, 4.5). They last 0.35 s longer than the centre so they stay up
                    // through the pause before the spikes.
                    Telegraph.Circle(c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 5.2f, 1.2f, time + 0.35f, new Color(1f, 0.75f, 0.3f, 1f), null, this, null).cancelOnStun = false;
                }
                float t = 0f;
                while (!done)
                {
                    // raise climbs from 0 to 1 across the telegraph: with time 1.05 at t = 0.525
                    // it is 0.5. t grows after the yield, so the first frame shows 0.
                    raise = Mathf.Clamp01(t / time);
                    yield return null;
                    t += Time.deltaTime;
                }
                raise = 0f;
                slamPose = 1f;
                GroundMark.Crack(c, 3.6f, Art.Hex("e8901c"), 4f);
                Fx.Dust(c, 18, 5f, Game.CurrentMapDust);
                Fx.Burst(c + Vector3.up * 0.3f, accent, 24, 9f, 0.2f, 0.5f, 0.6f);
                ImpactFlash.Spawn(c + Vector3.up * 0.5f, accent, 2.6f, 0.2f, true);
                Combat.Circle(c, 3.4f, Team.Enemy, u => u.Damage(MakeHit(46f * DmgMul, u.Pos - c, 10f, false, 0.06f)));
                WorldGen.SpillHoney(c, 2.6f, 6f);
                Sfx.Play("boom", 1f, 0.08f);
                PixelCamera.Shake(0.5f);
                // This pause matches the extra 0.35 s on the ring telegraphs.
                yield return new WaitForSeconds(0.35f);
                for (int k = 0; k < 6; k++)
                {
                    float ang = k / 6f * Mathf.PI * 2f;
                    Vector3 sp = c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 5.2f;
                    AmberSpike.Spawn(sp);
                    // sp is declared inside the loop body, so each lambda captures its own spike
                    // position.
                    Combat.Circle(sp, 1.2f, Team.Enemy, u => u.Damage(MakeHit(22f * DmgMul, u.Pos - sp, 4f, true, 0f)));
                }
                Sfx.Play("ice", 0.7f, 0.08f);
                slamPose = 0f;
            }
            EndAttack(1.3f);
        }

        IEnumerator AmberFreeze(Player p)
        {
            busy = true;
            Hud.Banner("AMBER FREEZE", "The arena hardens into walls", accent);
            Sfx.Play("roar", 0.6f, 0.08f);
            raise = 0.7f;
            // Three walls in phase 1, four from phase 2 on.
            int walls = phase >= 2 ? 4 : 3;
            var spots = new List<Vector3>();
            for (int w = 0; w < walls; w++)
            {
                // The Dr offset is added before dividing by walls, so it moves a wall by part of
                // one slot: with four walls, 0.25 is a 22.5° shift.
                float ang = (w + Dr(-0.25f, 0.25f)) / walls * Mathf.PI * 2f;
                float dist = Dr(6f, 13f);
                Vector3 mid = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist;
                // side is the radial direction turned 90°, so each wall's posts run across the
                // radius.
                Vector3 side = new Vector3(-Mathf.Sin(ang), 0f, Mathf.Cos(ang));
                for (int s = -2; s <= 2; s++)
                {
                    // s runs -2..2, giving five posts 1.7 apart centred on mid, 6.8 units end to
                    // end.
                    Vector3 at = mid + side * s * 1.7f;
                    // Posts within 1.8 of the player's mark are dropped, leaving a gap where the
                    // player stands.
                    if (HasMark(p) && (at - Mark(p)).magnitude < 1.8f) continue;
                    spots.Add(at);
                }
            }
            foreach (var m in spots)
                Telegraph.Circle(m, 0.95f, 0.9f, new Color(1f, 0.75f, 0.3f, 1f), null, this, null).cancelOnStun = false;
            yield return new WaitForSeconds(0.9f);
            foreach (var s in spots) AmberWall.Spawn(s, this, 8f);
            Sfx.Play("ice", 1f, 0.08f);
            PixelCamera.Shake(0.25f);
            raise = 0f;
            yield return new WaitForSeconds(0.5f);
            // busy is released before Charge runs as the next step of this same coroutine.
            busy = false;
            yield return Charge(p);
        }

        IEnumerator HoneyFlood(Player p)
        {
            busy = true;
            Hud.Banner("HONEY FLOOD", "Burn the honey - caramel is fast", accent);
            Sfx.Play("roar", 0.8f, 0.08f);
            raise = 1f;
            foreach (var b in braziers) if (b) b.Relight();
            // LiveConfig value with 12 passed as default and 4 and 30 as the other bounds; it sets
            // how long each spill lasts.
            float life = LiveConfig.F("amber.flood", 12f, 4f, 30f);
            for (int i = 0; i < 16; i++)
            {
                float ang = i / 16f * Mathf.PI * 2f + Dv() * 0.3f;
                float near = Dr(3f, 7f);
                float far = Dr(9f, 14.5f);
                // Even indices land in the near band (3–7) and odd ones in the far band (9–14.5),
                // alternating around the 16 evenly spaced angles.
                float dist = i % 2 == 0 ? near : far;
                WorldGen.SpillHoney(center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * dist, Dr(3.6f, 4.8f), life);
                // Pauses after i = 0, 3, 6, 9, 12 and 15, six short waits in all.
                if (i % 3 == 0) yield return new WaitForSeconds(0.08f);
            }
            Sfx.Play("squelch", 1f, 0.08f);
            raise = 0f;
            yield return new WaitForSeconds(1.2f);
            Hud.Tip("honeyflood", "Honey Flood", "Honey slows you and holds you in place. Fire turns it into fast, slick caramel - burn it, or hit a brazier!", "f6c453");
            busy = false;
            // Like AmberFreeze, the attack chains straight into another coroutine once busy is
            // cleared.
            yield return Quake();
        }

        IEnumerator AmberStorm(Player p)
        {
            busy = true;
            raise = 0.6f;
            Hud.Banner("AMBER STORM", "Shards rain from the roof - find the gaps", accent);
            Sfx.Play("roar", 0.6f, 0.08f);
            Material mat = Art.Mat("white", Art.Hex("f0a030"), new Color(0.5f, 0.25f, 0.03f), 0.9f);
            for (int wave = 0; wave < 2; wave++)
            {
                // Each wave re-reads the mark, so the second wave follows the player; with no mark
                // the storm stops early.
                if (!HasMark(p)) break;
                Vector3 aim = Mark(p);
                for (int x = -3; x <= 3; x++)
                    for (int z = -3; z <= 3; z++)
                    {
                        float roll = Dv();
                        // fall is worked out before the skip check, so it is computed for skipped
                        // cells too.
                        float fall = (1.25f + Dr(0f, 0.25f)) * Speed;
                        if (roll < 0.34f) continue;
                        // A 7×7 grid 2.6 apart around the aim; rows with odd z, negative ones
                        // included since -3 & 1 is 1, shift half a cell in x to stagger the gaps.
                        Vector3 at = aim + new Vector3(x, 0f, z) * 2.6f + new Vector3((z & 1) * 2.6f * 0.5f, 0f, 0f);
                        // Cells more than 16 from the arena centre get no shard.
                        if ((at - center).magnitude > 16f) continue;
                        Lob.Spawn(at + new Vector3(Random.Range(-1f, 1f), 15f, Random.Range(-1f, 1f)), at, fall, mat, Random.Range(0.35f, 0.55f), 0.3f);
                        // Damage is dealt in the telegraph's finish callback, so it lands when the
                        // circle runs out, in step with the shard's fall time.
                        Telegraph.Circle(at, 1.2f, fall, new Color(1f, 0.75f, 0.3f, 1f), () =>
                        {
                            Fx.Burst(at + Vector3.up * 0.3f, Art.Hex("ffb040"), 8, 5f, 0.1f, 0.4f, 0.6f);
                            Combat.Circle(at, 1.2f, Team.Enemy, u => u.Damage(MakeHit(24f * DmgMul, u.Pos - at, 3f, true, 0f)));
                        }, null, null).cancelOnStun = false;
                    }
                Sfx.Play("ice", 0.7f, 0.08f);
                yield return new WaitForSeconds(1.7f * Speed);
            }
            raise = 0f;
            EndAttack(1.4f);
        }

        /// <summary>
        /// Own vigil alone when not shared; otherwise the shared and own values added; either
        /// result clamped to 0..1.
        /// </summary>
        float HalVigil
        {
            get
            {
                if (!Net.ElyShared) return Mathf.Clamp01(halVigilMine);
                return Mathf.Clamp01(Net.ElyVigil + halVigilMine);
            }
        }

        // 0 = outside the dais, 1 = the lit half, 2 = the dark half
        int HalZoneOf(Vector3 pos)
        {
            // The radius check uses 484 = 22², so anything past 22 units is zone 0. An active dome
            // decides the zone outright, then eclipse forces dark, then remember forces lit; only
            // after those does the noon direction decide, and a dot of exactly 0 counts as lit.
            if (!halInFight || st == S.Dead) return 0;
            var d = pos - center; d.y = 0f;
            if (d.sqrMagnitude > 484f) return 0;
            if (halDomeUp) return halInsideNight ? 2 : 1;
            float now = Time.time;
            if (now < halEclipseUntil) return 2;
            if (now < halRememberUntil) return 1;
            return Vector3.Dot(d, HalNoon) >= 0f ? 1 : 2;
        }

        internal void HalcyonFrame(float dt)
        {
            if (!halcyon || dt <= 0f) return;
            // Horizontal offset above 1e-6 squared (0.001 units) snaps the boss back to the
            // centre, keeping its height.
            if (!dead) { var pp = transform.position; if ((pp.x - center.x) * (pp.x - center.x) + (pp.z - center.z) * (pp.z - center.z) > 1e-6f) transform.position = new Vector3(center.x, pp.y, center.z); }
            summonT = 99999f;
            // Awakening counts as fighting; since halInFight flips inside begin and end, each is
            // called once per change.
            bool fights = st == S.Fight || st == S.Awakening;
            if (fights && !halInFight) HalFightBegin();
            else if (!fights && halInFight) HalFightEnd(st == S.Dead);
            if (halInFight) HalFightTick(dt);
            else HalDormantLook(dt);
            HalBraziersLook(dt);
        }

        /// <summary>
        /// Resets all per-fight state; must run before HalFightTick uses any of it.
        /// </summary>
        void HalFightBegin()
        {
            halInFight = true;
            halFightStartU = Time.unscaledTime;
            // A non-negative halForceFace overrides the clock (1 means night) and is used up here
            // by resetting it to -1.
            halNightWake = halForceFace >= 0 ? halForceFace == 1 : ElyClock.Night(center);
            halForceFace = -1;
            halRisen = Replica;
            halAngle = halGateAngle;
            // Spin direction comes from the parity of the clock cycle: even cycles spin +1, odd
            // -1.
            halSpinDir = (ElyClock.Cycle & 1) == 0 ? 1 : -1;
            // Replicas don't spin on their own until HalFollowRemote has worked out the host's
            // direction.
            halSpinKnown = !Replica;
            halTurnAt = Time.time;
            halTurning = false;
            halShutterHits = 0;
            halShutterBroken = false;
            halTwistDone = false;
            halEclipseUntil = halEclipseShowUntil = halRememberUntil = 0f;
            halDomeUp = halDomeClosing = halDomeCast = false;
            halDomeRecastAt = 0f;
            halHeroInside = false;
            halStaggerUntil = 0f;
            halStaggerHold = false;
            halRemoteSeenAt = -1f;
            halBlazeUntil = 0f;
            for (int i = 0; i < 3; i++) { halStakeCracks[i] = 0; halStakeOwn[i] = 0; }
            if (shepherd)
            {
                // A replica joining an already running fight takes pose 9; every other start uses
                // pose 2.
                shepherd.SetPose(Replica && st == S.Fight ? 9 : 2, 0.6f);
                shepherd.SetFace(halNightWake, false);
                shepherd.driveShutter = true;
                shepherd.shutterLid = 0f;
                shepherd.shutterClose = 0f;
                shepherd.sunLit = true;
            }
        }

        void HalFightEnd(bool died)
        {
            halInFight = false;
            HalCancelTelegraphs();
            if (halDomeUp || halDomeClosing) HalDomeEnd(true);
            halTurning = false;
            halStaggerHold = false;
            damageTakenMul = 1f;
            ElyRule.BossNightKit = false;
            // Only the instance where the boss runs clears the network angle and flags.
            if (RunsHere) { Net.ElyBossAngle = 0f; Net.ElyBossFlags = 0; }
            HalSetGlobal(Vector4.zero);
            ElyWorld.SetBossZoom(0f);
            if (died) HalFalseDawn();
            if (shepherd) shepherd.aura = 0;
        }

        void HalFightTick(float dt)
        {
            float now = Time.time;
            Player me = Player.I;
            if (Replica) HalFollowRemote();
            // No spin in phase 3, during a dome, turn, eclipse or remember, or on a replica that
            // hasn't learned the direction.
            bool spins = st == S.Fight && phase < 3 && !halDomeUp && !halDomeClosing && !halTurning
                && now >= halEclipseUntil && now >= halRememberUntil && (!Replica || halSpinKnown);
            // 4°/s in phase 1, 6°/s in phase 2, times the config scale: phase 2, scale 1,
            // direction -1, dt 0.02 gives -0.12°.
            if (spins) halAngle += (phase >= 2 ? 6f : 4f) * LiveConfig.F("ely.boss.spin", 1f, 0f, 1.5f) * halSpinDir * dt;
            halAngle = Mathf.Repeat(halAngle, 360f);
            // While eclipse or remember holds, halTurnAt keeps being pushed to now, so anything
            // timed from it starts counting only after they end.
            if (now < halEclipseUntil || now < halRememberUntil) halTurnAt = now;
            if (halTurning) HalTurnTick(now);
            if (halDomeClosing) HalDomeClosingTick(now);
            if (halDomeUp) HalDomeTick(now, me, dt);
            // Bits 0–2 of the taken mask each mark one of the three stakes cracked.
            int stakes = Net.TakeElyStakes();
            if (stakes != 0)
                for (int i = 0; i < 3; i++)
                    if ((stakes & (1 << i)) != 0) HalStakeCracked(i);
            // When a held stagger runs out the boss goes back to attacking: busy cleared and the
            // next attack after 0.5.
            if (halStaggerHold && now >= halStaggerUntil)
            {
                halStaggerHold = false;
                busy = false;
                nextAttack = 0.5f;
                HalPose(9, 0.8f);
            }
            // Factors stack by multiplication: turning during a stagger gives 1.5 × 1.4 = 2.1
            // damage taken.
            float mul = 1f;
            if (halTurning) mul *= 1.5f;
            if (now < halEclipseShowUntil) mul *= 1.5f;
            if (now < halRememberUntil) mul *= 1.3f;
            if (now < halStaggerUntil) mul *= 1.4f;
            damageTakenMul = mul;
            int zone = me && !me.dead && !me.ghost ? HalZoneOf(me.Pos) : 0;
            if (zone == 1 && st == S.Fight)
            {
                // Healing scales with dt, so a 0.01 value restores 1% of max HP per second in the
                // lit half.
                if (me.hp < me.maxHp) me.Heal(me.maxHp * LiveConfig.F("ely.boss.noonHeal", 0.01f, 0f, 0.02f) * dt, false);
                if (ElyClock.Night(me.Pos)) me.ElyGiveDl(LiveConfig.F("ely.dl.statue", 3f, 0f, 6f) * dt);
            }
            ElyRule.BossNightKit = zone == 2;
            if (RunsHere) { Net.ElyBossAngle = halAngle; Net.ElyBossFlags = HalFlags(now); }
            // Packs centre x and z, the angle in radians and the ground mode from HalGroundMode.
            HalSetGlobal(new Vector4(center.x, center.z, halAngle * Mathf.Deg2Rad, HalGroundMode(now)));
            // 1600 = 40² sets the zoom range; 676 = 26² sets the tip range.
            bool near = me && (me.Pos - center).sqrMagnitude < 1600f;
            ElyWorld.SetBossZoom(near ? 1.25f : 0f);
            if (near && (me.Pos - center).sqrMagnitude < 676f)
                ElyTips.Want("ely_halves", "THE HALF-LIT DAIS", "Its lantern lights half the dais. Stand in the light to heal; strike from the shadow to hit harder. Break the shutter to turn it.", "ffd88a");
            HalRigFight(now, dt);
        }

        int HalFlags(float now)
        {
            // Bit layout: 1 night wake, 2 eclipse, 4 remember, 8 dome up, 16 dome night, 32
            // turning. HalFollowRemote decodes the same bits.
            return (halNightWake ? 1 : 0) | (now < halEclipseUntil ? 2 : 0) | (now < halRememberUntil ? 4 : 0)
                | (halDomeUp ? 8 : 0) | (halDomeUp && halInsideNight ? 16 : 0) | (halTurning ? 32 : 0);
        }

        float HalGroundMode(float now)
        {
            // 1 is the normal split, 2 forces lit and 3 forces dark, matching the zones in
            // HalZoneOf.
            if (halDomeUp) return halInsideNight ? 3f : 2f;
            if (now < halEclipseUntil) return 3f;
            if (now < halRememberUntil) return 2f;
            return 1f;
        }

        void HalSetGlobal(Vector4 v)
        {
            // Skips repeat shader updates; halGlobalSet makes the first call push even a zero
            // vector.
            if (halGlobalSet && v == halGlobal) return;
            halGlobal = v;
            halGlobalSet = true;
            Shader.SetGlobalVector(HalBossId, v);
        }

        void HalFollowRemote()
        {
            Net.ElyBossWire wire = Net.ElyBossRemote;
            float at = Net.ElyBossRemoteAt;
            // Packets from before this fight began or already handled are ignored.
            if (wire == null || at < halFightStartU || at == halRemoteSeenAt) return;
            float now = Time.time;
            // Spin direction is read from the angle change between two packets, only when neither
            // side is turning; deltas over 8°, such as the 180° turn swap, or under 0.02° are not
            // used.
            if (halRemoteSeenAt >= 0f && !halTurning && (wire.f & 32) == 0)
            {
                float delta = Mathf.DeltaAngle(halRemoteA, wire.a);
                if (Mathf.Abs(delta) > 0.02f && Mathf.Abs(delta) < 8f)
                {
                    halSpinDir = delta > 0f ? 1 : -1;
                    halSpinKnown = true;
                }
            }
            halRemoteSeenAt = at;
            halRemoteA = wire.a;
            halNightWake = (wire.f & 1) != 0;
            // The angle snaps to the host only after drifting more than 3°, so local spin fills
            // the gaps between packets.
            if (!halTurning && (wire.f & 32) == 0 && Mathf.Abs(Mathf.DeltaAngle(halAngle, wire.a)) > 3f) halAngle = wire.a;
            bool domeUp = (wire.f & 8) != 0;
            // A dome still open here is closed only 1.5 s after its close time, so a packet sent
            // just before the seal doesn't end it.
            if (!domeUp && halDomeUp && now > halDomeCloseAt + 1.5f) HalDomeEnd(false);
            if (domeUp && halDomeUp)
            {
                bool inNight = (wire.f & 16) != 0;
                if (inNight != halInsideNight) { halInsideNight = inNight; HalDomeTintLook(); }
            }
            // A local eclipse is cut short when the host has cleared it and it has shown for over
            // a second.
            if ((wire.f & 2) == 0 && now < halEclipseUntil && now > halEclipseShowUntil + 1f) halEclipseUntil = now;
            // Remember is cut short when the host has cleared it, but only in its last 9 s.
            if ((wire.f & 4) == 0 && now < halRememberUntil && now > halRememberUntil - 9f) halRememberUntil = now;
        }

        void HalTurnTick(float now)
        {
            // Halfway through the turn the angle flips 180° once; halTurnSwapped stops a second
            // flip.
            if (!halTurnSwapped && now >= halTurnStart + 2f)
            {
                halTurnSwapped = true;
                halAngle = Mathf.Repeat(halAngle + 180f, 360f);
                if (FeelsIt)
                {
                    Vector3 noon = HalNoon;
                    Vector3 side = new Vector3(-noon.z, 0f, noon.x);
                    RingWave.Spawn(center + Vector3.up * 0.2f, Art.Hex("ffd88a"), HalArenaR, 0.6f, 0.3f, 2f);
                    // Glow pairs run across the diameter: FxScale 1 gives n = 7, 15 points spaced
                    // HalArenaR / 8, with never fewer than 3 on each side.
                    int n = Mathf.Max(3, Mathf.RoundToInt(7f * MobilePerf.FxScale));
                    for (int k = -n; k <= n; k++)
                    {
                        Vector3 at = center + side * (k * HalArenaR / (n + 1f)) + Vector3.up * 0.3f;
                        Fx.Glow(at + noon * 1.2f, Art.Hex("fff4d6"), 1, 0.5f, 0.8f, 0.1f, 0.6f);
                        Fx.Glow(at - noon * 1.2f, Art.Hex("ff9a34"), 1, 0.5f, 1.2f, 0.1f, 0.6f);
                    }
                    ElyTurnFx.Petals(center + noon * 9f, 5f, Mathf.Max(3, n));
                    Sfx.PlayAt("magic", center, 0.5f, 0.08f);
                }
            }
            // The turn ends at 3 s: the shutter resets and bit 0 of platesBroken is cleared.
            if (now >= halTurnStart + 3f)
            {
                halTurning = false;
                halShutterBroken = false;
                halShutterHits = 0;
                platesBroken &= ~1;
                halTurnAt = now;
            }
        }

        void HalDomeBegin(float stakeBearing)
        {
            if (!halArena) return;
            for (int i = 0; i < 3; i++) { halStakeCracks[i] = 0; halStakeOwn[i] = 0; }
            for (int i = 0; i < halStakeCrack.Length; i++) if (halStakeCrack[i]) halStakeCrack[i].SetActive(false);
            platesBroken = 0;
            for (int i = 0; i < 3; i++)
            {
                HalcyonProp stake = halStakes[i];
                if (!stake) continue;
                // Stakes sit 120° apart from the bearing; sin feeds x and cos feeds z, so bearing
                // 0 points along +z.
                float ang = (stakeBearing + 120f * i) * Mathf.Deg2Rad;
                Vector3 at = World.NearestWalkable(center + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * HalArenaR, 60);
                stake.transform.position = new Vector3(at.x, 0f, at.z);
                stake.dead = false;
                stake.hp = stake.maxHp;
                stake.gameObject.SetActive(true);
                Fx.Burst(stake.Pos + Vector3.up * 2f, HalViolet, 10, 4f, 0.12f, 0.5f, 0.6f);
            }
            if (halDomeShell) halDomeShell.SetActive(true);
            if (halDomeRim) { halDomeRim.SetActive(true); halDomeRim.transform.localPosition = Vector3.up * 13f; }
            if (halDomeBase) halDomeBase.SetActive(true);
            if (halTint) halTint.SetActive(true);
            if (halJudgeRing) halJudgeRing.SetActive(false);
            for (int i = 0; i < 3; i++) if (halSanctumGo[i]) halSanctumGo[i].SetActive(false);
            // The dome starts fully clear; HalDomeClosingTick fades it in.
            HalDomeAlpha(0f, 0f);
            HalDomeTintLook();
            HalTintAlpha(0f);
        }

        void HalDomeClosingTick(float now)
        {
            // k goes 0 to 1 over the last 4 s before closing and s is its smoothstep: 1 s left
            // gives k 0.75, s ≈ 0.84.
            float k = Mathf.Clamp01(1f - (halDomeCloseAt - now) / 4f);
            float s = k * k * (3f - 2f * k);
            if (halDomeRim) halDomeRim.transform.localPosition = Vector3.up * Mathf.Lerp(13f, 0.08f, s);
            HalDomeAlpha(0.22f * s, s);
            HalTintAlpha(s);
            if (now >= halDomeCloseAt) HalDomeClose(now);
        }

        void HalDomeClose(float now)
        {
            halDomeClosing = false;
            halDomeUp = true;
            // Inside the dome the time of day is the reverse of the clock at the centre.
            halInsideNight = !ElyClock.Night(center);
            Player me = Player.I;
            Vector3 d = me ? me.Pos - center : Vector3.one * 999f;
            d.y = 0f;
            // Whether the player is inside is fixed at the seal, within 22 units; HalDomeClamp
            // then keeps them on that side.
            halHeroInside = me && !me.dead && !me.ghost && d.sqrMagnitude < 484f;
            if (halDomeRim) halDomeRim.SetActive(false);
            if (halJudgeRing) halJudgeRing.SetActive(true);
            HalDomeTintLook();
            if (FeelsIt)
            {
                ImpactFlash.Spawn(center + Vector3.up * 3f, HalViolet, 5f, 0.3f, false);
                RingWave.Spawn(center + Vector3.up * 0.15f, HalViolet, HalArenaR, 0.5f, 0.25f, 20f);
                Sfx.Play("seal", 0.6f, 0.08f);
                PixelCamera.Shake(0.25f);
            }
            if (shepherd) shepherd.SetFace(halInsideNight, true);
            halJudgeAt = now + 6f;
            HalNextCircles();
        }

        void HalDomeTick(float now, Player me, float dt)
        {
            float left = halJudgeAt - now;
            float k = Mathf.Clamp01(1f - left / 6f);
            // Sanctum radius shrinks from 2.5 to 1.5 across each 6 s judgement cycle.
            halSanctumR = Mathf.Lerp(2.5f, 1.5f, k);
            // Visuals refresh at 15 per second through this countdown rather than every frame.
            if ((halDomeStep -= dt) <= 0f)
            {
                halDomeStep = 1f / 15f;
                for (int i = 0; i < 3; i++)
                    if (halSanctumGo[i]) halSanctumGo[i].transform.localScale = new Vector3(halSanctumR, 1f, halSanctumR);
                if (halJudgeMat) halJudgeMat.SetFloat("_Age", 0.33f + 0.67f * (1f - k));
                // For 0.4 s after a judgement the glow rises and falls on a sine hump between 0.22
                // and 0.35.
                float glow = now < halPulseGlowUntil ? Mathf.Lerp(0.22f, 0.35f, Mathf.Sin(Mathf.Clamp01((halPulseGlowUntil - now) / 0.4f) * Mathf.PI)) : 0.22f;
                HalDomeAlpha(glow, 1f);
            }
            if (left <= 0f)
            {
                HalJudge(me);
                // Adding 6 keeps an even cadence; if the cycle has fallen a whole period behind it
                // resyncs to now.
                halJudgeAt += 6f;
                if (halJudgeAt < now) halJudgeAt = now + 6f;
                HalNextCircles();
            }
            if (me && me.dead) halHeroInside = false;
            if (me && !me.dead && !me.ghost) HalDomeClamp(me);
        }

        void HalJudge(Player me)
        {
            halPulseGlowUntil = Time.time + 0.4f;
            if (FeelsIt)
            {
                RingWave.Spawn(center + Vector3.up * 0.2f, HalViolet, 21f, 0.4f, 0.2f, 1f);
                Sfx.PlayAt("magic", center, 0.45f, 0.08f);
            }
            // The pulse shows always, but only a living, non-ghost player sealed inside and still
            // within 22 units can be struck.
            if (!me || me.dead || me.ghost || !halHeroInside) return;
            var d = me.Pos - center; d.y = 0f;
            if (d.sqrMagnitude > 484f) return;
            for (int i = 0; i < 3; i++)
            {
                var s = me.Pos - halSanctum[i]; s.y = 0f;
                // Standing in any sanctum, with half the player's radius as slack, avoids the
                // strike.
                float r = halSanctumR + me.radius * 0.5f;
                if (s.sqrMagnitude <= r * r)
                {
                    Hud.Callout(me.Pos + Vector3.up * 3f, "SHELTERED", HalAqua, 1f);
                    return;
                }
            }
            HalShareHonoured();
            HalStrike(me, HalJudgeShare, true, d, 0f, true, false);
        }

        void HalNextCircles()
        {
            // Seeded once with a fixed value, so instances that draw the same number of times get
            // the same circles.
            if (halDomeDice == null) halDomeDice = new System.Random(24301);
            int first = halDomeDice.Next(0, 12);
            int second = halDomeDice.Next(0, 11);
            int third = halDomeDice.Next(0, 10);
            // Picks three distinct slots from 12 by shifting later draws past earlier ones: first
            // 5, second 5 becomes 6, third 5 becomes 6 then 7.
            if (second >= first) second++;
            int lo = Mathf.Min(first, second), hi = Mathf.Max(first, second);
            if (third >= lo) third++;
            if (third >= hi) third++;
            for (int i = 0; i < 3; i++)
            {
                int slot = i == 0 ? first : i == 1 ? second : third;
                float dist = 6f + 8f * (float)halDomeDice.NextDouble();
                // Slots sit 30° apart starting at 45°, at 6–14 units from the centre.
                float ang = (45f + 30f * slot) * Mathf.Deg2Rad;
                Vector3 at = World.NearestWalkable(center + new Vector3(Mathf.Sin(ang), 0f, Mathf.Cos(ang)) * dist, 60);
                halSanctum[i] = new Vector3(at.x, 0f, at.z);
                GameObject go = halSanctumGo[i];
                if (go)
                {
                    go.SetActive(true);
                    go.transform.position = halSanctum[i] + Vector3.up * 0.06f;
                    go.transform.localScale = new Vector3(2.5f, 1f, 2.5f);
                }
            }
            halSanctumR = 2.5f;
        }

        void HalDomeClamp(Player p)
        {
            Vector3 pos = p.Pos;
            Vector3 d = pos - center; d.y = 0f;
            float dist = d.magnitude;
            // Too near the centre to divide by the distance safely; the dome wall is far from here
            // anyway.
            if (dist < 0.01f) return;
            // Inside, the limit is 21.4 minus half the radius; outside, 22.6 plus half the radius.
            // The space between is the wall.
            float edge = halHeroInside ? 21.4f - p.radius * 0.5f : 22.6f + p.radius * 0.5f;
            if (halHeroInside ? dist <= edge : dist >= edge) return;
            Vector3 at = center + d / dist * edge;
            p.transform.position = new Vector3(at.x, pos.y, at.z);
            // The message is shown at most once every 2.5 s.
            if (Time.time - halClampFloatAt > 2.5f)
            {
                halClampFloatAt = Time.time;
                Hud.Float(p.Pos + Vector3.up * 2.6f, "THE DOME HOLDS", HalViolet, 0.9f);
            }
        }

        bool HalStakeHit(int i)
        {
            // Hits count only while the dome is up or closing, on stakes 0–2 with fewer than three
            // cracks.
            if ((!halDomeUp && !halDomeClosing) || i < 0 || i > 2 || halStakeCracks[i] >= 3) return false;
            HalcyonProp stake = halStakes[i];
            if (stake) Fx.Burst(stake.Pos + Vector3.up * Random.Range(1f, 3f), HalViolet, 4, 3f, 0.08f, 0.3f, 0.6f);
            // Every fourth hit cracks the stake once, sends the crack over the network and applies
            // it locally.
            if (++halStakeOwn[i] >= 4)
            {
                halStakeOwn[i] = 0;
                Net.ElyStakeCrack(i);
                HalStakeCracked(i);
            }
            return true;
        }
    }
}
