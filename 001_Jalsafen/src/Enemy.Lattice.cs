/*
 * Defines the stats and night variants of four enemy kinds and runs their behaviour: rig
 * animation, stance sync, attacks, damage modifiers and death effects. Each frame LatticeFlair
 * drives the rig through LatDrives; on the host it then counts down cooldowns and, about four
 * times a second, refreshes the speed and weight kit and runs the per-kind tick. LatticeStance
 * packs the host's state into an int, and LatticeApplyStance unpacks it on puppets, where flags
 * become half-second timers that LatDrives eases toward. LatticeKit is recomputed whenever the
 * flag set in LatKitKeyNow changes, so night, split, phase and restack all reach ElyRule.SetKit.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy : Unit
    {
        /// <summary>
        /// Returns the base stats for the four kinds handled here, or false with a default def for
        /// any other kind.
        /// </summary>
        private static bool LatticeDef(EnemyKind k, out EnemyDef d)
        {
            switch (k)
            {
                case EnemyKind.Tessera:
                    // Radius and height take the shared constants EmergeDur and TallyWalk, so
                    // changing those constants also changes this def.
                    d = new EnemyDef { name = "Tessera", arch = Archetype.Hop, hp = 600f, dmg = 66f, speed = 5.5f,
                        range = 1.8f, xp = 150f, radius = EmergeDur, height = TallyWalk, aggro = 13f, element = Element.Arcane };
                    return true;
                case EnemyKind.Stellate:
                    d = new EnemyDef { name = "Stellate", arch = Archetype.Ranged, hp = 2100f, dmg = 125f, speed = 2.2f,
                        range = 14f, xp = 420f, radius = 1f, height = 2.4f, aggro = 16f, element = Element.Arcane };
                    return true;
                case EnemyKind.LivingHalo:
                    d = new EnemyDef { name = "Living Halo", arch = Archetype.Support, hp = 900f, dmg = 80f, speed = 7f,
                        range = 3f, xp = 260f, radius = 0.6f, height = 1f, aggro = 14f, element = Element.Arcane };
                    return true;
                case EnemyKind.Cairnwyrm:
                    d = new EnemyDef { name = "Cairnwyrm", arch = Archetype.Slam, hp = 4500f, dmg = 165f, speed = 2f,
                        range = 3.4f, xp = 640f, radius = 1.3f, height = 3.2f, aggro = 13f, element = Element.Physical };
                    return true;
                default: d = default; return false;
            }
        }

        /// <summary>
        /// Night-face counterpart of LatticeDef for the same four kinds; any other kind gets false
        /// and a default.
        /// </summary>
        private static bool LatticeNight(EnemyKind k, out ElyNightDef n)
        {
            switch (k)
            {
                case EnemyKind.Tessera:
                    n = new ElyNightDef { name = "Tessera", overlay = "ely_tessera", speed = 1.2727273f,
                        window = 1f, role = ElyRole.Swarm, element = Element.Arcane }; return true;
                case EnemyKind.Stellate:
                    n = new ElyNightDef { name = "Stellate", overlay = "ely_stellate", speed = 1f,
                        window = 1.4f, role = ElyRole.Standard, element = Element.Arcane }; return true;
                case EnemyKind.LivingHalo:
                    n = new ElyNightDef { name = "Living Halo", overlay = "ely_livinghalo", speed = 1f,
                        window = TallyWalk, role = ElyRole.Standard, element = Element.Arcane }; return true;
                case EnemyKind.Cairnwyrm:
                    n = new ElyNightDef { name = "Cairnwyrm", overlay = "ely_cairnwyrm", speed = 2.1f,
                        window = 1.4f, role = ElyRole.Heavy, element = Element.Physical }; return true;
                default: n = default; return false;
            }
        }

        // The night multiplier per kind, tunable through live config.
        private static float LatticeNightTake(EnemyKind k)
        {
            // LatticeKit reads the result as a speed multiplier when it is below 1 and as a weight
            // multiplier otherwise.
            switch (k)
            {
                case EnemyKind.Tessera:    return LiveConfig.F("ely.tessera.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.Stellate:   return LiveConfig.F("ely.stellate.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.LivingHalo: return LiveConfig.F("ely.livinghalo.nightTake", 1f, 0.8f, TallyWalk);
                case EnemyKind.Cairnwyrm:  return LiveConfig.F("ely.cairn.nightTake", 1f, 0.8f, TallyWalk);
                // A value of 1 leaves both speed and weight unchanged in LatticeKit.
                default:                  return 1f;
            }
        }

        /// <summary>
        /// Builds the rig first; crig is assigned and overlays are prebuilt only when the build
        /// succeeds, so a failed build leaves crig as it was.
        /// </summary>
        private bool LatticeVisual(float scale)
        {
            latRig = ElyRigs.BuildLattice(visual, this, kind, scale, corrupted);
            if (!latRig) return false;
            crig = latRig;
            ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
            return true;
        }

        // Face change: rig drives and per-kind stance state back to rest.
        private void LatticeOnFace(bool night)
        {
            // The rig may be absent if LatticeVisual failed, so its drives are reset only when it
            // exists.
            if (latRig)
            {
                latRig.atk = 0; latRig.line = 0f; latRig.disc = 0f; latRig.charge = 0f;
                latRig.aim = false; latRig.beam = 0f; latRig.phaseOut = 0f;
                latRig.topple = 0f; latRig.restack = 0f; latRig.toss = 0f; latRig.tossBack = 0f;
                latRig.expose = 0f; latRig.orbitRoll = 0f;
            }
            // Zeroed timers make every "now < until" check false at once; a start time of -99 puts
            // "now - start" far past the 1.45 s restack window in LatDrives.
            latAtk = 0; latSplitUntil = 0f; latPhaseUntil = 0f; latExposedUntil = 0f;
            latRestackUntil = 0f; latRestackStart = -99f; latCharge = 0f; latAim = false; latBeamUntil = 0f;
            latOrbitRoll = 0f;
            // A negative latShapeSince makes StelTick reseed the shape clock on its next pass.
            if (kind == EnemyKind.Stellate) { latShape = 0; latShapeSince = -1f; latRefoldUntil = 0f; latShapeFired = false; }
            // Puppets stop here: orbit and head state arrive through stance bits, and LatticeKit
            // would return early for them anyway.
            if (puppet) return;
            latOrbit = false;
            // With latHeadAway false and both toss starts at -99, LatDrives finds tf outside the
            // toss branch and tb past 0.8 s, so toss and tossBack both drop to 0.
            if (latHeadAway) { latHeadAway = false; latTossStart = -99f; latTossBackStart = -99f; }
            // Reapplies speed and weight for the new face.
            LatticeKit();
        }

        private void LatticeKit()
        {
            if (puppet || !IsLatticeKind) return;
            float now = Time.time;
            float speed = 1f, weight = 1f;
            if (LatNight)
            {
                // Example: a night take of 0.9 gives speed 0.9 and weight 1; a take of 1.2 gives
                // speed 1 and weight 1.2.
                float nt = LatticeNightTake(kind);
                if (nt < 1f) speed *= nt; else weight *= nt;
            }
            // The factors multiply: at night with a take of 1.2 and an active split at its default
            // 1.3, weight becomes 1.56.
            if (now < latSplitUntil) weight *= LiveConfig.F("ely.tessera.split", 1.3f, 1f, 1.6f);
            if (now < latPhaseUntil) weight *= LiveConfig.F("ely.stellate.phase", 1.3f, 1f, 1.6f);
            if (now < latRestackUntil) weight *= LiveConfig.F("ely.cairn.restack", 1.3f, 1f, 1.6f);
            // The stored key lets LatticeFlair call LatticeKit again only when one of these inputs
            // flips.
            latKitKey = LatKitKeyNow;
            ElyRule.SetKit(this, speed, weight);
        }

        /// <summary>
        /// One bit per input LatticeKit reads. Night plus an active restack gives 1 | 8 = 9; when
        /// the restack timer lapses the key drops to 1 and the kit is rebuilt.
        /// </summary>
        private int LatKitKeyNow
        {
            get
            {
                float now = Time.time;
                return (LatNight ? 1 : 0)
                     | (now < latSplitUntil ? 2 : 0)
                     | (now < latPhaseUntil ? 4 : 0)
                     | (now < latRestackUntil ? 8 : 0);
            }
        }

        // ---- stance bits -------------------------------------------

        private int LatticeStance()
        {
            // Bits 0-2 hold per-kind flags, bit 3 (value 8) marks an active ward on this unit, and
            // bits 4-7 carry a four-bit value. LatticeApplyStance reads the same layout.
            int bits = 0;
            float now = Time.time;
            switch (kind)
            {
                case EnemyKind.Tessera:
                    if (now < latSplitUntil) bits |= 1;
                    break;
                case EnemyKind.Stellate:
                    // At night the Stellate sends 3, which LatticeApplyStance treats as "keep the
                    // current shape" because it copies only values below 3.
                    bits |= LatNight ? 3 : latShape & 3;
                    if (now < latPhaseUntil) bits |= 4;
                    break;
                case EnemyKind.LivingHalo:
                    // Both flags need a live crowned ally; bit 4 also needs that ally to have ward
                    // time left.
                    if (latCrowned && latAlly) bits |= 1;
                    if (latOrbit) bits |= 2;
                    if (latCrowned && latAlly && ElyRule.WardLeft(latAlly) > 0f) bits |= 4;
                    break;
                case EnemyKind.Cairnwyrm:
                    if (now < latExposedUntil) bits |= 1;
                    if (now < latRestackUntil) bits |= 2;
                    if (latHeadAway) bits |= 4;
                    break;
            }
            if (ElyRule.WardLeft(this) > 0f) bits |= 8;
            // bits 4-7: the Stellate's quantized ward facing by day, the attack id otherwise
            if (kind == EnemyKind.Stellate && !LatNight) bits |= (Mathf.RoundToInt(Mathf.Repeat(latWardYaw, 360f) / 22.5f) & 15) << 4;
            else bits |= (latAtk & 15) << 4;
            return bits;
        }

        /// <summary>
        /// Runs on the receiving side. Timed flags become now + 0.5, so a flag lapses half a second
        /// after the last update that carried it.
        /// </summary>
        private void LatticeApplyStance(int bits)
        {
            // The previous bits are kept so the Cairnwyrm can detect rising and falling edges
            // below.
            int old = latStanceIn;
            latStanceIn = bits;
            float now = Time.time;
            switch (kind)
            {
                case EnemyKind.Tessera:
                    latSplitUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    break;
                case EnemyKind.Stellate:
                    // A value of 3 means night, so the shape is left as it is.
                    if ((bits & 3) < 3) latShape = bits & 3;
                    latPhaseUntil = (bits & 4) != 0 ? now + 0.5f : 0f;
                    // Index times 22.5 gives the target yaw (index 14 gives 315°); LatDrives turns
                    // a puppet toward it at 200° per second.
                    if (!LatNight) latWardTarget = ((bits >> 4) & 15) * 22.5f;
                    break;
                case EnemyKind.LivingHalo:
                    latCrowned = (bits & 1) != 0;
                    latOrbit = (bits & 2) != 0;
                    latAllyWardBit = (bits & 4) != 0;
                    break;
                case EnemyKind.Cairnwyrm:
                    latExposedUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    // Only the rising edge sets the start, so repeated updates with bit 2 set do
                    // not restart the topple and restack timeline.
                    if ((bits & 2) != 0 && (old & 2) == 0) latRestackStart = now;
                    latRestackUntil = (bits & 2) != 0 ? now + 0.5f : 0f;
                    // head toss starts: remember where it lands and cancel any return
                    if ((bits & 4) != 0 && (old & 4) == 0)
                    {
                        latTossStart = now;
                        // The landing point is fixed 6 units ahead of the facing at the moment the
                        // toss starts.
                        latTossAt = Pos + transform.forward * 6f;
                        latTossBackStart = -99f;
                    }
                    // head comes back
                    if ((bits & 4) == 0 && (old & 4) != 0)
                        latTossBackStart = now;
                    latHeadAway = (bits & 4) != 0;
                    break;
            }
            // By day the Stellate's high bits hold ward yaw, not an attack, so its attack id is
            // forced to 0.
            latAtk = kind == EnemyKind.Stellate && !LatNight ? 0 : (bits >> 4) & 15;
        }

        // ---- flair + ticks ------------------------------------------

        private void LatticeFlair(float dt)
        {
            // Every frame: the rig drives always run; cooldowns, Stellate turning and Halo
            // following run only on the host; the heavier per-kind logic runs on a throttled tick.
            if (!IsLatticeKind) return;
            float now = Time.time;
            bool night = LatNight;   // one read per frame

            // The flag makes this glow clear run once while it stays set; it applies only to
            // non-rare elite or corrupted units that still have a glow.
            if (!latWashCleared)
            {
                latWashCleared = true;
                if (!rare && (elite || corrupted)) if (glowColor != Color.black) SetGlow(Color.black);
            }
            // The attack id is cleared whenever the host is not busy and not in an attack state,
            // so stance bits and the rig show no attack between attacks. Puppets keep the id they
            // were sent.
            if (!puppet && !busy && st != S.Windup && st != S.Recover && st != S.Lunge) latAtk = 0;

            LatDrives(dt, now, night);   // every frame

            // Puppets only animate and, for the Living Halo, re-resolve their ally.
            if (puppet) { LatPuppetTick(dt); return; }
            // Holding sets the wander target to the current position and keeps wanderT at least
            // 0.5, so the unit stays put.
            if (LatHeld) { wanderTarget = Pos; wanderT = Mathf.Max(wanderT, 0.5f); }   // held in place
            // Cooldowns keep falling below zero; every check uses <= 0.
            latCdA -= dt; latCdB -= dt; latCdC -= dt; latCdD -= dt;
            if (kind == EnemyKind.Stellate) StelWardTurn(dt, now);
            if (kind == EnemyKind.LivingHalo) HaloFollow(dt);

            latTickT -= dt;
            if (latTickT > 0f) return;
            // netId & 3 spreads the interval over 0.25–0.28 s; netId 6 gives 0.27 s.
            latTickT = 0.25f + (netId & 3) * 0.01f;   // desync ticks between units

            // The kit is rebuilt only when the flag set has changed since the last build.
            if (LatKitKeyNow != latKitKey) LatticeKit();

            switch (kind)
            {
                case EnemyKind.Tessera: TessTick(night); break;
                case EnemyKind.Stellate: StelTick(night, now); break;
                case EnemyKind.LivingHalo: HaloTick(now); break;
            }
        }

        // every-frame drives on the rig
        private void LatDrives(float dt, float now, bool night)
        {
            ElyLatticeRig rig = latRig;
            if (!rig) return;
            // A puppet takes its state from the synced netCode; the host uses its own st.
            int sh = puppet ? (int)netCode : (int)st;
            // "wound" is true during windup, lunge or recover, or while the host is busy in a
            // coroutine attack.
            bool wound = sh == (int)S.Windup || sh == (int)S.Lunge || sh == (int)S.Recover || (!puppet && busy);
            rig.atk = latAtk;
            switch (kind)
            {
                case EnemyKind.Tessera:
                    // Line and disc poses show only for day attacks 1 and 2 and ease at 6 per
                    // second, taking about 0.17 s to go fully in or out.
                    rig.line = Mathf.MoveTowards(rig.line, (latAtk == 1 && wound && !night) ? 1f : 0f, dt * 6f);
                    rig.disc = Mathf.MoveTowards(rig.disc, (latAtk == 2 && wound && !night) ? 1f : 0f, dt * 6f);
                    // Split eases in over 0.15 s and out over 0.3 s.
                    rig.split = now < latSplitUntil
                        ? Mathf.MoveTowards(rig.split, 1f, dt / 0.15f)
                        : Mathf.MoveTowards(rig.split, 0f, dt / 0.3f);
                    break;
                case EnemyKind.Stellate:
                    rig.shape = night ? 0 : latShape;
                    // The host sets latWardYaw in StelWardTurn; a puppet eases it toward the
                    // synced target instead.
                    if (puppet) latWardYaw = Mathf.MoveTowardsAngle(latWardYaw, latWardTarget, 200f * dt);
                    rig.wardYaw = latWardYaw;
                    rig.phaseOut = Mathf.MoveTowards(rig.phaseOut, now < latPhaseUntil ? 1f : 0f, dt * 5f);
                    if (puppet)
                    {
                        // A puppet rebuilds the night beam from attack id 1 and its state: charge
                        // fills over 1.6 s during windup and drains in 0.5 s otherwise.
                        bool cast = night && latAtk == 1;
                        latCharge = cast && sh == (int)S.Windup
                            ? Mathf.MoveTowards(latCharge, 1f, dt / 1.6f)
                            : Mathf.MoveTowards(latCharge, 0f, dt * 2f);
                        latAim = cast && sh == (int)S.Windup;
                        latAimDir = transform.forward;
                        if (cast && sh == (int)S.Lunge)
                        {
                            // During the lunge the beam is renewed for 0.05 s every frame at a
                            // fixed length of 20, facing forward.
                            latBeamUntil = now + 0.05f;
                            latBeamDir = transform.forward;
                            latBeamLen = 20f;
                        }
                    }
                    rig.charge = latCharge;
                    rig.aim = latAim;
                    rig.aimDir = latAimDir;
                    // The beam holds at 1 while live, then fades over 0.125 s.
                    rig.beam = now < latBeamUntil ? 1f : Mathf.MoveTowards(rig.beam, 0f, dt * 8f);
                    rig.beamDir = latBeamDir;
                    rig.beamLen = latBeamLen;
                    break;
                case EnemyKind.LivingHalo:
                    // The crown pose shows only while the Halo has a crowned ally and is not
                    // orbiting.
                    rig.crowning = latCrowned && latAlly && !latOrbit;
                    rig.crownAlly = latAlly;
                    // puppet reads its synced bit, host reads the live ally
                    rig.allyWard = puppet ? latAllyWardBit : (latAlly && ElyRule.WardLeft(latAlly) > 0f);
                    rig.orbitRoll = latOrbit ? latOrbitRoll : 0f;
                    break;
                case EnemyKind.Cairnwyrm:
                    rig.expose = Mathf.MoveTowards(rig.expose, now < latExposedUntil ? 1f : 0f, dt * 5f);
                    {
                        // The restack plays over 1.45 s from its start: topple reaches 1 after
                        // 0.18 s (half at rt = 0.09), and restack ramps from VesselLungeTime over
                        // TallyWalk.
                        float rt = now - latRestackStart;
                        if (rt >= 0f && rt < 1.45f)
                        {
                            rig.topple = Mathf.Clamp01(rt / 0.18f);
                            rig.restack = Mathf.Clamp01((rt - VesselLungeTime) / TallyWalk);
                        }
                        else { rig.topple = 0f; rig.restack = 0f; }
                        rig.tossAt = latTossAt;
                        float tf = now - latTossStart;
                        float tb = now - latTossBackStart;
                        // only one of toss and tossBack is ever live
                        if (latHeadAway && tf >= 0f)
                        {
                            // The 0.002 floor keeps toss above zero on the first frame (tf = 0);
                            // it reaches 1 after 0.45 s. tossBack uses the same floor over 0.8 s.
                            rig.toss = Mathf.Max(0.002f, Mathf.Clamp01(tf / 0.45f));
                            rig.tossBack = 0f;
                        }
                        else if (tb >= 0f && tb < 0.8f)
                        {
                            rig.toss = 0f;
                            rig.tossBack = Mathf.Max(0.002f, tb / 0.8f);
                        }
                        else { rig.toss = 0f; rig.tossBack = 0f; }
                    }
                    break;
            }
        }

        // A puppet Living Halo re-resolves its crowned ally locally, four times a second.
        private void LatPuppetTick(float dt)
        {
            // Uses the same latTickT as the host tick, which is free because puppets never reach
            // that tick.
            if (kind != EnemyKind.LivingHalo) return;
            latTickT -= dt;
            if (latTickT > 0f) return;
            latTickT = 0.25f;
            // An uncrowned puppet drops its ally.
            if (!latCrowned) { latAlly = null; return; }
            // A live ally within 4 units (16 is 4 squared) is kept.
            if (latAlly && !latAlly.dead && (latAlly.Pos - Pos).sqrMagnitude < 16f) return;
            latAlly = null;
            // A new ally is searched within 3.5 units (3.5 squared is 12.25), and the nearest
            // crownable one is chosen. An ally that has drifted to between 3.5 and 4 units is
            // still kept.
            float r2 = 12.25f;
            for (int i = 0; i < Active.Count; i++)
            {
                Enemy e = Active[i];
                if (!e || e == this || e.dead || !e.IsEly || !HaloCrownable(e)) continue;
                float d = (e.Pos - Pos).sqrMagnitude;
                if (d < r2) { r2 = d; latAlly = e; }
            }
        }

        // ---- targeting ----------------------------------------------

        private void LatticeChase(Player p, Vector3 to, float dist, float dt,
            ref Vector3 desired, ref float spdMul)
        {
            // A held unit has no desired movement and zero speed.
            if (LatHeld) { desired = Vector3.zero; spdMul = 0f; return; }
            switch (kind)
            {
                case EnemyKind.Tessera: TessChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Stellate: StelChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.LivingHalo: HaloChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case EnemyKind.Cairnwyrm: CairnChase(p, to, dist, dt, ref desired, ref spdMul); break;
                // Kinds without their own chase fall back to the placeholder chase.
                default: ElyPlaceholderChase(p, to, dist, dt, ref desired, ref spdMul); break;
            }
        }

        // ---- damage taken -------------------------------------------

        private void LatticeDamage(ref Hit h)
        {
            float now = Time.time;
            switch (kind)
            {
                case EnemyKind.Stellate:
                    // Only direct, non-DoT hits from a player-team source can be warded or
                    // recorded.
                    if (h.source && !h.isDot && h.source.team == Team.Player)
                    {
                        // The ward works only by day, in shape 0, and once any refold window has
                        // passed.
                        if (!LatNight && latShape == 0 && now >= latRefoldUntil)
                        {
                            Vector3 df = h.source.Pos - Pos;
                            df.y = 0f;
                            // Atan2(x, z) measures yaw from +z, matching latWardYaw. An attacker
                            // on +x is at 90°; with the ward at 45° the gap is 45°, within the 60°
                            // half-arc, so the hit is reduced.
                            if (df.sqrMagnitude > 1e-4f && Mathf.Abs(
                                Mathf.DeltaAngle(latWardYaw, Mathf.Atan2(df.x, df.z) * Mathf.Rad2Deg)) <= 60f)
                            {
                                // The default multiplier is 0.3, so 100 damage becomes 30.
                                h.amount *= LiveConfig.F("ely.stellate.ward", 0.3f, VesselLungeTime, 0.6f);
                                if (Random.value < VesselBlowTime)   // sparse ward spark
                                    Fx.Glow(Pos + Vector3.up * 2.4f + df.normalized * 1.05f, LatWardGold, 2, 0.3f, 0.3f, 0.07f, VesselBlowTime);
                            }
                        }
                        // The last attacker is recorded for every such hit, warded or not.
                        latAttacker = h.source;
                        latAttackerAt = now;
                    }
                    break;
                case EnemyKind.Cairnwyrm:
                    // While exposed, non-DoT hits from a source in front take extra damage.
                    if (now < latExposedUntil && h.source && !h.isDot)
                    {
                        Vector3 d = h.source.Pos - Pos; d.y = 0f;
                        // 0.7071 is the cosine of 45°, so the source must lie within 45° of
                        // forward, a 90° front cone; the default multiplier is 1.35.
                        if (d.sqrMagnitude > 1e-4f && Vector3.Dot(transform.forward, d.normalized) >= 0.7071f)
                            h.amount *= LiveConfig.F("ely.cairn.exposed", 1.35f, 1f, 1.6f);
                    }
                    break;
            }
        }

        private bool LatticeDieEarly() { return false; }

        // ---- death --------------------------------------------------

        private void LatticeDie(bool credit)
        {
            bool night = LatNight;
            Vector3 dp = Pos;
            // effects only when near the local player
            if (Player.I && (Player.I.Pos - dp).sqrMagnitude < 2025f)
            {
                // 2025 is 45 squared, so these effects play only within 45 units of the local
                // player; the Tessera's cross is drawn at 0.6 scale.
                ElyTurnFx.CrossOfLight(dp, kind == EnemyKind.Tessera ? 0.6f : 1f);
                if (night)
                {
                    Fx.Glow(dp + Vector3.up * Mathf.Max(0.6f, height * 0.5f), LatEmber, 6, radius, 1.6f, 0.08f, 0.9f);
                    Snd("thud", VesselBlowTime, 0.08f);
                }
                else
                {
                    switch (kind)
                    {
                        case EnemyKind.Tessera: Snd("chime", 0.25f, 0.08f); break;
                        case EnemyKind.Stellate: Snd("chime", 0.3f, 0.08f);
                            Fx.Burst(dp + Vector3.up * 2.2f, LatGold, 6, 2.2f, 0.07f, 0.8f, 0.3f); break;
                        case EnemyKind.LivingHalo: Snd("block", 0.3f, 0.08f); break;
                        default:
                            Fx.Dust(dp, 10, 2.5f, Game.CurrentMapDust);
                            Snd("hit", 0.3f, 0.08f);
                            break;
                    }
                    if (elyUnturned)
                        Fx.Glow(dp + Vector3.up * Mathf.Max(0.8f, height * 0.8f), LatCrack, 1, 0.1f, 0.6f, 0.08f, 0.5f);
                }
            }
            // Runs for puppets too: the cairn is spawned only when the rig hands over its pose,
            // and the night flag picks the cairn's variant.
            if (kind == EnemyKind.Cairnwyrm && latRig && latRig.TakeCairn(latCairnPos, latCairnRot))
                LatticeCairns.Spawn(latCairnPos, latCairnRot, dp, transform.eulerAngles.y,
                    night ? 1 : 0, latRig.RigScale);
            // Puppets stop here; the host alone strips and staggers the ally.
            if (puppet) return;
            // A crowned Halo's death zeroes its ally's ward and staggers the ally for 1.5 s.
            if (kind == EnemyKind.LivingHalo && latCrowned && ElyEcoPartner(latAlly))
            {
                latAlly.ElyEcoWard(0f, 0f);
                latAlly.Stagger(true);
                latAlly.staggerT = 1.5f;
            }
            latCrowned = false;
            latAlly = null;
        }

        // the 4 Hz eco gather
        private void LatticeEco(float dt)
        {
            // Runs every 0.25 s and does nothing while busy or held.
            latEcoT -= dt;
            if (latEcoT > 0f) return;
            latEcoT = 0.25f;
            if (busy || LatHeld) return;
            // A Tessera picks a new idle spot near its home every 1.3 s.
            if (kind == EnemyKind.Tessera && Time.time >= latEcoGoAt)
            {
                latEcoGoAt = Time.time + 1.3f;
                // The seed mixes time and netId. The offset swings up to 2.6 units on one axis and
                // 1.4 on the other, then turns by (netId & 7) × 47°, so netId 3 turns it by 141°.
                float seed = Time.time * VesselBlowTime + (netId & 15) * 1.7f;
                Vector3 home = ElyTurn.HomeOf(this);
                home.y = 0f;
                Vector3 spot = home + Quaternion.Euler(0f, (netId & 7) * 47f, 0f)
                    * new Vector3(Mathf.Sin(seed) * 2.6f, 0f, Mathf.Sin(seed * 2f) * 1.4f);
                ElyEcoGo(spot, TallyWalk);
            }
        }

        // ---- Tessera ------------------------------------------------

        private void TessTick(bool night)
        {
            // The splinter fires at night below half health, only once, and only when ElyRule
            // allows a signature move and ElyTurn reports the unit free.
            if (night && !latSplitUsed && hp > 0f && hp < maxHp * 0.5f
                && ElyRule.SignatureAllowed(this) && !ElyTurn.Busy(this)) TessSplinter();
        }

        private void TessSplinter()
        {
            // latSplitUsed keeps the splinter to one use.
            latSplitUsed = true;
            latSplitUntil = Time.time + 3f;
            // A line or ram still in windup or lunge is cancelled by destroying its telegraph, and
            // the unit moves to recover.
            if (tg) { if (st == S.Windup || st == S.Lunge) { Destroy(tg.gameObject); st = S.Recover; t = 0f; } }
            // The attack cooldown lasts at least 3.2 s, past the 3 s split.
            atkCd = Mathf.Max(atkCd, 3.2f);
            // The kit is applied at once instead of waiting for the next tick.
            LatticeKit();
            Fx.Burst(Pos + Vector3.up * 1.4f, LatEmber, 10, 3f, 0.08f, 0.5f, 0.4f);
            Snd("chime", 0.3f, 0.08f);
        }

        private void TessChase(Player p, Vector3 to, float dist, float dt,
            ref Vector3 desired, ref float spdMul)
        {
            // Movement runs first, so a split Tessera still approaches but does not attack.
            desired = Approach(to, dist, 3.5f, dt, ref spdMul);
            if (Time.time < latSplitUntil) return;
            if (!LatReady) return;
            if (!LatNight)
            {
                // By day the ram takes priority; the return stops a ping from starting in the same
                // call.
                if (latCdB <= 0f && dist >= 1.5f && dist <= 5f + p.radius && BeyondToken()) { TessRam(p); return; }
                if (latCdA <= 0f && dist >= 2.5f && dist <= 6.5f && BeyondToken()) TessPing(p);
            }
            else
            {
                // At night the close ring takes priority over the two-leg dash.
                if (latCdB <= 0f && dist <= 2.2f + p.radius && BeyondToken()) { TessEdge(); return; }
                if (latCdA <= 0f && dist >= 3f && dist <= 9f) TessSpin(p);
            }
        }

        // three fanned lines
        private void TessPing(Player p)
        {
            // Attack 1: three 6-unit lines sharing one windup, fanned ±15° from the aim.
            Vector3 eye = Pos; eye.y = 0f;
            Vector3 d = Flat(p.Pos - eye);
            BeginAttack(d);
            latAtk = 1;
            float wu = 0.6f * ElyRule.WindupMul(this);
            // Side is the aim turned 90° in the plane; the outer lines start 0.85 units to each
            // side.
            Vector3 side = new Vector3(d.z, 0f, -d.x);
            for (int i = 0; i < 3; i++)
            {
                // i = 0 is the centre line, i = 1 the -1 side and i = 2 the +1 side; only the last
                // owns tg and ends the attack.
                float sgn = i == 1 ? -1f : (i == 0 ? 0f : 1f);
                Vector3 o = eye + side * (0.85f * sgn) + d * VesselBlowTime;
                o.y = 0f;
                Vector3 di = Quaternion.Euler(0f, 15f * sgn, 0f) * d;
                float len = 6f;
                // With nav on, each line is trimmed to open ground but never below 1 unit.
                if (Nav.SafeOn) len = Mathf.Max(1f, Mathf.Min(len, Nav.OpenLength(o, di, len, NavSize.S)));
                bool last = i == 2;
                Telegraph tgh = Telegraph.Rect(o, di, len, 0.5f, wu, LatCol, () =>
                {
                    Fx.Glow(o + Vector3.up * TallyWalk + di * len * 0.5f, LatIvory, 2, VesselLungeTime, 0.4f, 0.06f, VesselBlowTime);
                    Combat.Rect(o, di, len, 0.5f, Team.Enemy, u => LatHit(u, 0.5f, di, 1.5f));
                    if (last) { Snd("chime", 0.3f, 0.08f); st = S.Recover; t = 0f; }
                });
                if (last) tg = tgh;
            }
            latCdA = 4f;
            // The attack cooldown covers the windup plus 0.45 s.
            atkCd = wu + 0.45f;
        }

        // short charge
        private void TessRam(Player p)
        {
            Vector3 eye = Pos; eye.y = 0f;
            Vector3 d = Flat(p.Pos - eye);
            float len = 5f;
            // The ram is clamped to open ground up to 5 units.
            if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(eye, d, len, navSize));
            // With under 1.5 units open, the ram is abandoned and retried after 1 s.
            if (len < 1.5f) { latCdB = 1f; return; }
            BeginAttack(d);
            latAtk = 2;
            float wu = 0.5f * ElyRule.WindupMul(this);
            tg = Telegraph.Rect(eye, d, len, 1f, wu, LatCol, () =>
            {
                Combat.Rect(eye, d, len, 1f, Team.Enemy, u => LatHit(u, 0.8f, d, 3f));
                // The dash stops one radius short of the rect's end.
                StartCoroutine(LatDash(eye + d * Mathf.Max(0f, len - radius), 0.16f));
                Snd("dash", VesselBlowTime, 0.08f);
                st = S.Recover; t = 0f;
            });
            latCdB = 3.5f;
            atkCd = wu + 0.4f;
        }

        // two-leg dash: a straight line, then a banked turn to the clearer side
        private bool TessSpin(Player p)
        {
            // Leg one runs up to 8 units toward the player; under 2 units open it aborts with a 1
            // s retry.
            Vector3 eye = Pos; eye.y = 0f;
            Vector3 d = Flat(p.Pos - eye);
            float len1 = 8f;
            if (Nav.SafeOn) len1 = Mathf.Min(len1, Nav.OpenLength(eye, d, len1, navSize));
            if (len1 < 2f) { latCdA = 1f; return false; }
            Vector3 end1 = eye + d * Mathf.Max(0f, len1 - radius); end1.y = 0f;
            // With nav on, the leg-one endpoint is clamped so the unit cannot land in geometry.
            if (Nav.SafeOn) end1 = Nav.ClampTeleport(eye, end1, navSize, false);   // never through or onto geometry
            float los = 5f, ros = 5f;
            if (Nav.SafeOn)
            {
                // Each side is probed 5 units at ±40° from the end of leg one.
                los = Nav.OpenLength(end1, Quaternion.Euler(0f, 40f, 0f) * d, 5f, navSize);
                ros = Nav.OpenLength(end1, Quaternion.Euler(0f, -40f, 0f) * d, 5f, navSize);
            }
            // Within 0.3 units of each other the side is chosen at random; otherwise the more open
            // side wins.
            bool doLeft = Mathf.Abs(los - ros) < 0.3f ? Random.value < 0.5f : los > ros;
            Vector3 d2f = doLeft ? Quaternion.Euler(0f, 40f, 0f) * d : Quaternion.Euler(0f, -40f, 0f) * d;
            float len2f = doLeft ? los : ros;
            // A token failure here returns false without starting a cooldown.
            if (!BeyondToken()) return false;
            BeginAttack(d);
            latAtk = 3;
            float wu = EmergeDur * ElyRule.WindupMul(this);
            StartCoroutine(TessSpinGo(eye, d, len1, end1, d2f, len2f, wu));
            latCdA = 5f;
            atkCd = wu + 0.9f;
            return true;
        }

        private IEnumerator TessSpinGo(Vector3 o, Vector3 d, float len, Vector3 end1,
            Vector3 d2, float len2, float wu)
        {
            busy = true;
            bool hit1 = false, hit2 = false;
            // The second leg is used only if at least 1.5 units are open.
            bool bank = len2 >= 1.5f;
            Telegraph t1 = Telegraph.Rect(o, d, len, TallyWalk, wu, LatCol, () =>
            {
                hit1 = true;
                if (dead) return;
                Combat.Rect(o, d, len, TallyWalk, Team.Enemy, u => LatHit(u, 1.1f, d, 3f));
                Snd("dash", 0.45f, 0.08f);
            });
            tg = t1;
            Telegraph t2 = null;
            if (bank)
                t2 = Telegraph.Rect(end1, d2, len2, TallyWalk, wu + 0.3f, LatCol, () =>
                {
                    hit2 = true;
                    if (dead) return;
                    Combat.Rect(end1, d2, len2, TallyWalk, Team.Enemy, u => LatHit(u, 1.1f, d2, 3f));
                    Snd("dash", 0.4f, 0.08f);
                });
            while (!hit1 && !dead && t1) yield return null;
            // On cancel or death the pending second telegraph is removed so it cannot fire.
            if (!hit1 || dead) { if (t2) Destroy(t2.gameObject); LatEnd(); yield break; }
            st = S.Lunge;
            t = 0f;
            yield return LatDashTo(end1, 0.15f);
            if (bank && !dead)
            {
                // The unit turns to face leg two before waiting on its telegraph.
                transform.rotation = Quaternion.LookRotation(d2);
                while (!hit2 && !dead && t2) yield return null;
                if (hit2 && !dead)
                {
                    Vector3 end2 = end1 + d2 * Mathf.Max(0f, len2 - radius);
                    end2.y = 0f;
                    // The clamp starts from end1, so leg two cannot pass through geometry.
                    if (Nav.SafeOn) end2 = Nav.ClampTeleport(end1, end2, navSize, false);
                    yield return LatDashTo(end2, 0.12f);
                }
            }
            LatEnd();
        }

        private void TessEdge()   // night close-range ring
        {
            // Attack 4: a 2.2-unit ring around the current spot, knocking units directly away from
            // its centre.
            BeginAttack(transform.forward);
            latAtk = 4;
            Vector3 eye = Pos;
            eye.y = 0f;
            float wu = 0.6f * ElyRule.WindupMul(this);
            tg = Telegraph.Circle(eye, 2.2f, wu, LatCol, () =>
            {
                Fx.Ring(eye, LatEmber, 2.2f, 16, 5f, true, 0.1f);
                Combat.Circle(eye, 2.2f, Team.Enemy, u => LatHit(u, 1f, u.Pos - eye, 3f));
                Snd("hit", 0.4f, 0.08f);
                st = S.Recover;
                t = 0f;
            });
            latCdB = 3f;
            atkCd = wu + VesselBlowTime;
        }

        // ---- Stellate -----------------------------------------------

        // how long a shape holds: 3s, or 4.5s in the open shape while a Tessera is near
        private float StelHold
        {
            get { return latShape != 0 || !latTessNear ? 3f : 4.5f; }
        }

        // 4 Hz: the night reset and the shape rotation
        private void StelTick(bool night, float now)
        {
            // Refreshed only by day; at night the shape is pinned to 0 and no rotation runs.
            latTessNear = !night && ElyEcoNear(EnemyKind.Tessera, 6f, ElyEcoNeed.Any);
            if (night)
            {
                latShape = 0;
                return;
            }
            // The first shape clock is offset by (netId % 7) × 0.43 s, so netId 10 starts 1.29 s
            // early and nearby Stellates refold at different times.
            if (latShapeSince < 0f) latShapeSince = now - (netId % 7) * 0.43f;
            // Holding, busy or winding up pauses rotation without resetting the clock.
            if (LatHeld || busy || st == S.Windup) return;
            // The open shape holds longer while a Tessera is near, as StelHold returns.
            if (now - latShapeSince >= StelHold) StelRefold(now);
        }
    }
}
