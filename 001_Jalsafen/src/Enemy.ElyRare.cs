/*
 * Runs the per-kind behaviour of the rare enemies on the Elysium map, choosing it by rareId.
 * ElyRareApplyStance unpacks a stance bit field into er* state fields. ElyRareFrame runs every
 * frame and eases the rig's animation values toward that state. For the owning copy (not a
 * puppet), ElyRareFrame also counts down cooldowns and runs ErTick about four times a second.
 * ElyRareTickImpl, ElyRareChase and ElyRareDamage hook engagement, chase steering and incoming
 * hits, and ElyRareDeath and ElyRareGone clean up. The Thistlemane attacks at the end share the
 * ErHit, ErLen, ErClamp and ErEnd helpers and set the state back to S.Recover when their last
 * telegraph fires.
 */
using System.Collections;
using UnityEngine;

namespace Jalsafen
{
    public partial class Enemy
    {
        /// <summary>
        /// The meaning of the bits depends on rareId, and the raw value is kept in erStanceIn. A
        /// timed flag becomes a deadline half a second after now, so the pose fades out in
        /// ElyRareFrame unless the stance is applied again. For example, Myriad bit 1 at Time.time
        /// 10 sets erBowUntil to 10.5. ManyDoored uses its low six bits as the shut-door mask and
        /// bit 6 as the ground flag.
        /// </summary>
        void ElyRareApplyStance(int bits)
        {
            erStanceIn = bits;
            float now = Time.time;
            switch (rareId)
            {
                case RareId.Thistlemane:
                    erAir = (bits & 1) != 0;
                    erLying = (bits & 2) != 0;
                    break;
                case RareId.Riverbright:
                    erAir = (bits & 1) != 0;
                    break;
                case RareId.Myriad:
                    erBowUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    erContract = (bits & 2) != 0;
                    break;
                case RareId.StillwaterSaint:
                    // The core window brackets the current time, from 0.1 s before now to 0.5 s
                    // after it.
                    if ((bits & 1) != 0) { erCoreFrom = now - 0.1f; erCoreUntil = now + 0.5f; }
                    else erCoreUntil = 0f;
                    // Bits 4 to 7 carry a plate count from 0 to 15. For example, bits 0x51 open
                    // the core and give 5 plates.
                    erPlates = (bits >> 4) & 15;
                    break;
                case RareId.Penumbra:
                    erInvertUntil = (bits & 1) != 0 ? now + 0.5f : 0f;
                    break;
                case RareId.ManyDoored:
                    erShut = bits & 63;
                    erGroundUntil = (bits & 64) != 0 ? now + 0.5f : 0f;
                    break;
                case RareId.VesperBride:
                    erVanished = (bits & 1) != 0;
                    erShamed = (bits & 2) != 0;
                    break;
            }
        }

        /// <summary>
        /// Death is handled once, because erDeadSeen latches so ElyRareDeath runs on the first dead
        /// frame only. Nothing else runs off the Elysium map.
        /// </summary>
        internal void ElyRareFrame(float dt)
        {
            if (!erRig || !ErIsRare) return;
            if (dead)
            {
                if (!erDeadSeen) { erDeadSeen = true; ElyRareDeath(); }
                return;
            }
            if (World.Map != MapId.Elysium) return;
            bool night = ErNight;
            // The face is rebuilt the first time and again whenever night flips.
            if (!erFaceSet || night != erFaceNight) ElyRareOnFace(night);
            float now = Time.time;
            // Only puppets ease air here. On the owner, ThistlePounce writes erRig.air directly
            // each frame of its leap.
            if (puppet) erRig.air = Mathf.MoveTowards(erRig.air, erAir ? 1f : 0f, dt * (erAir ? 3.5f : 9f));
            erRig.lie = Mathf.MoveTowards(erRig.lie, erLying ? 1f : 0f, dt * 3f);
            erRig.bow = Mathf.MoveTowards(erRig.bow, now < erBowUntil ? 1f : 0f, dt * 3f);
            erRig.contract = Mathf.MoveTowards(erRig.contract, erContract ? 1f : 0f, dt * 5f);
            erRig.discScale = rareId == RareId.Penumbra ? ErDiscR / 4f : 1f;
            erRig.inverted = now < erInvertUntil;
            erRig.shut = erShut;
            // The kneel target is 1 while the ManyDoored ground window is open, or while the
            // VesperBride is shamed and not busy with a Turn.
            erRig.kneel = Mathf.MoveTowards(erRig.kneel,
                ((rareId == RareId.ManyDoored && now < erGroundUntil) || (rareId == RareId.VesperBride && erShamed && !ElyTurn.Busy(this))) ? 1f : 0f, dt * 2.5f);
            erRig.swing = Mathf.MoveTowards(erRig.swing, 0f, dt * 2f);
            // The swing mask is cleared only once swing has fully decayed to zero.
            if (erRig.swing <= 0f) erRig.swingMask = 0;
            erRig.plates = erPlates;
            erRig.coreOpen = ErCoreOpen;
            erRig.veilGone = Mathf.MoveTowards(erRig.veilGone, erVanished ? 1f : 0f, dt * 6f);
            erRig.shamed = erShamed;
            if (rareId == RareId.Penumbra) PenumbraLocal(dt, night);
            ErOmen(dt, night);
            // Puppets stop here. Cooldowns, kit refreshes and the throttled tick run only on the
            // owner.
            if (puppet) return;
            erCdA -= dt; erCdB -= dt; erCdC -= dt; erCdD -= dt;
            if (erKitDirty || erPlatesPending > 0)
            {
                // Pending plates are merged with a cap of 12. For example, 11 plates plus 2
                // pending gives 12.
                if (erPlatesPending > 0) { erPlates = Mathf.Min(12, erPlates + erPlatesPending); erPlatesPending = 0; }
                erKitDirty = false;
                ErKit(false);
            }
            if (rareId == RareId.VesperBride) BrideWatchShow(now);
            erTickT -= dt;
            if (erTickT > 0f) return;
            // The period is 0.25 s plus 0 to 0.03 s taken from the low two bits of netId, which
            // staggers rares so they do not all tick on the same frame. For example, netId 7 gives
            // 0.28 s.
            erTickT = 0.25f + (netId & 3) * 0.01f;
            // ErKit gets true on every fourth tick, which is about once a second.
            ErKit(++erKitBeat % 4 == 0);
            ErTick(night, now);
        }

        void ErTick(bool night, float now)
        {
            bool engaged = st == S.Chase || st == S.Windup || st == S.Recover || st == S.Lunge;
            // Leaving combat for Idle or Return clears erBowed and erFought. The next engagement
            // then replays the Myriad bow and re-arms the court timer in ElyRareTickImpl.
            if (!engaged && (st == S.Idle || st == S.Return)) { erBowed = false; erFought = false; }
            switch (rareId)
            {
                case RareId.Penumbra:
                    // Inversion needs night, no inversion already running, and light of kind 2
                    // from a light index different from the one that last inverted. The same light
                    // cannot trigger two inversions in a row. Each inversion lasts 6 s.
                    if (night && now >= erInvertUntil && ElyLight.InLight(Pos, out int ik, out int ie) && ik == 2 && ie != erInvertSrc)
                    {
                        erInvertSrc = ie;
                        erInvertUntil = now + 6f;
                        ErKit(true);
                        Hud.Float(Pos + Vector3.up * 2.6f, "INVERTED", Art.Hex("ffd88a"), 1.1f);
                        Fx.Glow(Pos + Vector3.up * VesselLungeTime, Art.Hex("fff4d6"), Mathf.RoundToInt(14f * MobilePerf.FxScale), 6f, 0.5f, 0.1f, 0.9f);
                        Snd("chime", 0.45f, 0.08f);
                        ErLog("inverted");
                    }
                    break;
                case RareId.ManyDoored:
                    for (int d = 0; d < 6; d++)
                        if ((erShut & (1 << d)) != 0 && now >= erDoorUntil[d] && now >= erGroundUntil) { erShut &= ~(1 << d); erDoorHits[d] = 0; }
                    if (night && engaged && now >= erReleaseAt && ElyRule.SignatureAllowed(this)) DoorsRelease();
                    break;
                case RareId.VesperBride:
                    if (erDayTurn)
                    {
                        // The daytime Turn request is repeated every 60 s. This stops once it is
                        // night at home or the enemy is unturned.
                        if (ElyClock.Night(home) || elyUnturned) erDayTurn = false;
                        else if (now >= erDayLockAt) { erDayLockAt = now + 60f; ElyTurn.Request(this, true, ElyClock.Now()); }
                    }
                    {
                        ElyPhase ph = ElyClock.Phase;
                        // During the Omen or Vesper phase, an idle Bride more than 3 units from
                        // erSite (9 is 3 squared) walks back to it.
                        if (ph == ElyPhase.Omen || ph == ElyPhase.Vesper)
                            if (st == S.Idle && (Pos - erSite).sqrMagnitude > 9f) ElyEcoGo(erSite, 6f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Called while engaging a player. The first call of an engagement arms the court spawn 6 s
        /// ahead, and the half-HP flags latch only once.
        /// </summary>
        void ElyRareTickImpl(float dt, Player t)
        {
            if (!erRig || puppet || dead) return;
            float now = Time.time;
            if (!erFought) { erFought = true; erCourtSpawnAt = now + 6f; }
            if (!erHalf && HpFrac < 0.5f) { erHalf = true; erHalfDue = true; }
            switch (rareId)
            {
                case RareId.Thistlemane:
                    if (!ErNight && now >= erCourtSpawnAt && ErReady)
                    {
                        erCourtSpawnAt = now + 25f;
                        ThistleCourt();
                    }
                    break;
                case RareId.Myriad:
                    if (!ErNight && !erLaid) MyriadLay();
                    // The bow happens once per daytime engagement and is skipped while busy or
                    // while a Turn holds attacks. It lasts 2 s and holds attacks off for at least
                    // 2 s.
                    if (ErNight || erBowed || busy || ElyTurn.HoldsAttacks(this)) break;
                    erBowed = true;
                    erBowUntil = now + 2f;
                    atkCd = Mathf.Max(atkCd, 2f);
                    ErKit(true);
                    Snd("chime", 0.3f, 0.08f);
                    ErLog("bow");
                    break;
                case RareId.VesperBride:
                    // The daytime Turn is chosen at most once (erDayChosen), at or below half HP,
                    // and never mid-windup.
                    if (!ErNight && !elyUnturned && !erDayChosen && HpFrac <= 0.5f
                        && !busy && st != S.Windup && !ElyTurn.HoldsAttacks(this) && !ElyClock.Night(home))
                    {
                        erDayTurn = true;
                        erDayChosen = true;
                        erDayLockAt = now + 60f;
                        ElyTurn.Request(this, true, ElyClock.Now());
                        ErLog("chooses to Turn");
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true for every rare, so the caller knows steering was handled here. Returns
        /// false for non-rares.
        /// </summary>
        bool ElyRareChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            if (!ErIsRare) return false;
            switch (rareId)
            {
                case RareId.Thistlemane: ThistleChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case RareId.Riverbright: RiverChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case RareId.Myriad:      MyriadChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case RareId.StillwaterSaint: StillChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case RareId.Penumbra:    PenumbraChase(p, dist, ref desired, ref spdMul); break;
                case RareId.ManyDoored:  DoorsChase(p, to, dist, dt, ref desired, ref spdMul); break;
                case RareId.VesperBride: BrideChase(p, to, dist, dt, ref desired, ref spdMul); break;
            }
            return true;
        }

        /// <summary>
        /// Edits the hit in place before it is applied. A hit counts as "you" when its source is on
        /// the player team and is not a ghost.
        /// </summary>
        void ElyRareDamage(ref Hit h)
        {
            if (!ErIsRare) return;
            bool you = h.source && h.source.team == Team.Player && !Ghosts.Is(h.source);
            float now = Time.time;
            switch (rareId)
            {
                case RareId.Penumbra:
                    latRefoldUntil = float.MaxValue;
                    if (you && !h.isDot && h.source && now >= erRimMsgT)
                    {
                        Vector3 dIn = h.source.Pos - Pos; dIn.y = 0f;
                        // An attacker standing inside the disc, more than 0.8 units short of its
                        // edge, gets a throttled "RIM!" hint. A glow also appears on the edge in
                        // the attacker's direction.
                        if (dIn.magnitude < ErDiscR - 0.8f)
                        {
                            erRimMsgT = now + TallyWalk;
                            Hud.Float(h.source.Pos + Vector3.up * 2.2f, "RIM!", Art.Hex("fff4d6"), 0.6f);
                            Fx.Glow(Pos + dIn.normalized * ErDiscR + Vector3.up * 0.1f, Art.Hex("fff4d6"), 3, 0.3f, 0.3f, 0.07f, 0.4f);
                        }
                    }
                    break;
                case RareId.ManyDoored:
                    drShutUntil = float.MaxValue;
                    // At night, direct player hits are counted on the door facing the attacker.
                    // Five hits inside a 6 s window shut that door. For example, with hits at 0,
                    // 2, 4 and 5, a hit at 7 falls outside the window, so it resets the count and
                    // then counts as 1.
                    if (you && !h.isDot && h.source && ErNight && now >= erGroundUntil && erDoorHits != null)
                    {
                        int di = DoorAt(h.source.Pos - Pos);
                        if ((erShut & (1 << di)) == 0)
                        {
                            if (now - erDoorT0[di] > 6f) { erDoorT0[di] = now; erDoorHits[di] = 0; }
                            if (++erDoorHits[di] >= 5) DoorShut(di);
                        }
                    }
                    break;
                case RareId.StillwaterSaint:
                    // Any hit taken while the enemy stands in its pond has its knockback removed.
                    if (ErInPond) h.knock = 0f;
                    if (ErNight && !h.isDot)
                    {
                        if (you)
                        {
                            // Shattering spends every plate for bonus damage of maxHp × rate ×
                            // plates. The bonus is divided by damageTakenMul (floored at 0.05) and
                            // multiplied by 1 + armor/120. For example, maxHp 1000, rate 0.015 and
                            // 4 plates give 60, and with damageTakenMul 1 and armor 60 the hit
                            // gains 90.
                            if (ErCoreOpen && erPlates > 0)
                            {
                                int n = erPlates;
                                erPlates = 0; erPlatesPending = 0; erCoreUntil = 0f; erKitDirty = true;
                                float bonus = maxHp * LiveConfig.F("ely.saint.shatterRare", 0.015f, 0.005f, 0.03f) * n;
                                h.amount += bonus / Mathf.Max(0.05f, damageTakenMul) * (1f + Mathf.Max(0f, armor) / 120f);
                                Fx.Burst(Pos + Vector3.up * 2.4f, Art.Hex("5a5266"), 6 + 2 * n, 4.5f, 0.1f, 0.6f, 0.5f);
                                Fx.Glow(Pos + Vector3.up * 2.4f, Art.Hex("ffd27a"), 6, 0.5f, TallyWalk, 0.08f, 0.6f);
                                ImpactFlash.Spawn(Pos + Vector3.up * 2.4f, Art.Hex("ffd27a"), 1.3f);
                                Hud.Float(Pos + Vector3.up * (height + 0.4f), "SHATTERED", Art.Hex("ffd27a"), 0.9f);
                                Snd("parry", 0.5f, 0.08f);
                                ErLog("shatter " + n);
                            }
                            else if (erPlates + erPlatesPending < 12 && now >= erPlateNext)
                            {
                                erPlatesPending += 2;
                                erPlateNext = now + 0.3f;
                            }
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Effects play only when the local player is within 50 units. The Penumbra release runs on
        /// every copy. Myriad blade cleanup and the stun on ManyDoored adds run only on the owner.
        /// </summary>
        void ElyRareDeath()
        {
            bool night = ErNight;
            Vector3 ctr = Pos + Vector3.up * height * 0.5f;
            float fs = Mathf.Clamp(MobilePerf.FxScale, VesselBlowTime, 1f);
            bool seen = Player.I && (Player.I.Pos - Pos).sqrMagnitude < 50f * 50f;
            if (seen) switch (rareId)
            {
                case RareId.Thistlemane:
                    if (night) Fx.Glow(Pos + Vector3.up * 3f, ErEmber, Mathf.RoundToInt(10f * fs), 2f, 1.6f, 0.08f, 1f);
                    else Fx.Spray(Pos + Vector3.up * 3.4f, transform.right, Art.Hex("fbf6ea"), Mathf.RoundToInt(GoblinChase * fs), 5f, 0.6f, 0.08f, 1.6f);
                    break;
                case RareId.Riverbright:
                    if (night) { Fx.Burst(ctr, Art.Hex("d8a83a"), Mathf.RoundToInt(16f * fs), 3f, 0.1f, 1.4f, -0.4f); Fx.Steam(Pos + Vector3.up, 8, TallyWalk); }
                    else Fx.Burst(ctr, Art.Hex("d8a83a"), Mathf.RoundToInt(RmWideAfter * fs), 2f, 0.12f, TallyWalk, -0.6f);
                    break;
                case RareId.Myriad:
                    // Twelve blade cards are stood in a ring of radius 1.9 around the body.
                    for (int k = 0; k < 12; k++)
                    {
                        float a = k * RmSeen * Mathf.Deg2Rad;
                        ElyBladeCards.Stand(Pos + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 1.9f, k * RmSeen, 6f, 0.7f);
                    }
                    Snd("block", 0.5f, 0.08f);
                    break;
                case RareId.StillwaterSaint:
                    ElyTurnFx.Petals(Pos, LotusProps.PondR, 10);
                    Snd("chime", 0.3f, 0.08f);
                    break;
                case RareId.Penumbra:
                    ElyTurnFx.CrossOfLight(Pos, 1f);
                    break;
                case RareId.ManyDoored:
                    Snd("block", 0.7f, 0.08f); Snd("thud", 0.5f, 0.08f);
                    Fx.Steam(Pos + Vector3.up * 0.6f, 12, 2.4f);
                    break;
                case RareId.VesperBride:
                    if (night)
                    {
                        Fx.Burst(ctr, Art.Hex("2a2232"), Mathf.RoundToInt(14f * fs), 2.4f, 0.1f, TallyWalk, 0.4f);
                        Fx.Glow(ctr, ErEmber, 6, 0.6f, 1.4f, 0.07f, 0.9f);
                    }
                    else ElyTurnFx.Petals(Pos + Vector3.up, 0.8f, 10);
                    break;
            }
            if (rareId == RareId.Penumbra)
            {
                PenumbraRelease(true);
                PenumbraRestoreRemotes();
            }
            if (puppet) return;
            if (rareId == RareId.Myriad) ElyPlantedBlades.ClearKeeper(netId, true, Pos);
            if (rareId == RareId.ManyDoored && erAdds != null)
            {
                for (int k = 0; k < erAdds.Length; k++)
                {
                    var a = erAdds[k];
                    if (a && !a.dead && !a.puppet) a.stunT = Mathf.Max(a.stunT, 1f);
                }
            }
        }

        /// <summary>
        /// Used when the enemy is removed without dying, so the Penumbra release is passed false
        /// instead of true.
        /// </summary>
        internal void ElyRareGone()
        {
            if (rareId == RareId.Penumbra)
            {
                PenumbraRelease(false);
                PenumbraRestoreRemotes();
            }
        }

        /// <summary>
        /// Emits one ambient particle per interval, with different intervals for night and day. It
        /// does this only within 45 units of the local player and skips it during a Turn.
        /// </summary>
        void ErOmen(float dt, bool night)
        {
            erOmenT -= dt;
            if (erOmenT > 0f) return;
            erOmenT = night ? VesselBlowTime : 1f;
            var pl = Player.I;
            if (!pl || (pl.Pos - Pos).sqrMagnitude > 45f * 45f) return;
            if (ElyTurn.Busy(this)) return;
            // A random heading from 0 to 2π, tilted slightly upward.
            float a = Random.value * 6.2832f;
            var dir = new Vector3(Mathf.Cos(a), 0.15f, Mathf.Sin(a));
            if (night)
                Fx.Spray(Pos + Vector3.up * Mathf.Min(height, 3f) * 0.6f, dir, ErEmber, 1, 2.6f, 0.3f, 0.07f, 1.4f);
            else
                Fx.Spray(Pos + Vector3.up * Mathf.Min(height, 3.4f) * (rareId == RareId.Thistlemane ? 1f : 0.7f), dir, Art.Hex("fbf6ea"), 1, TallyWalk, 0.4f, 0.07f, 1.8f);
        }

        /// <summary>
        /// Scales dmg by mul. Slow is applied only when slowDur is above zero, and root only when
        /// root is above zero. Each keeps the larger of the new value and the hit's existing one.
        /// Returns the result of u.Damage, and false when u is missing.
        /// </summary>
        bool ErHit(Unit u, float mul, Vector3 dir, float knock, float slow = 0f, float slowDur = 0f, float root = 0f)
        {
            if (!u) return false;
            Hit h = BuildDealDamageHit(u, dmg * mul, dir, knock);
            h.dir = dir;
            if (slowDur > 0f) { h.slow = Mathf.Max(h.slow, slow); h.slowDur = Mathf.Max(h.slowDur, slowDur); }
            if (root > 0f) h.root = Mathf.Max(h.root, root);
            return u.Damage(h);
        }

        /// <summary>
        /// Shortens a lane to the navigable open length, but never below 1. For example, len 16
        /// with 0.4 open gives 1. Without nav, len is returned unchanged.
        /// </summary>
        float ErLen(Vector3 o, Vector3 d, float len)
        {
            if (!Nav.SafeOn) return len;
            float open = Nav.OpenLength(o, d, len, NavSize.S);
            return Mathf.Max(1f, Mathf.Min(len, open));
        }

        Vector3 ErClamp(Vector3 from, Vector3 to)
        {
            to.y = 0f;
            if (Nav.SafeOn) to = Nav.ClampTeleport(from, to, NavSize.S);
            to.y = 0f;
            return to;
        }

        /// <summary>
        /// Updating is cleared while the telegraph is built and restored in finally, so it comes
        /// back even if creation throws.
        /// </summary>
        static Telegraph ErMarkCircle(Vector3 c, float r, float time)
        {
            var saved = Updating;
            Updating = null;
            try { return Telegraph.Circle(c, r, time, ErMarkCol); }
            finally { Updating = saved; }
        }

        static Telegraph ErMarkRect(Vector3 o, Vector3 d, float len, float w, float time)
        {
            var saved = Updating;
            Updating = null;
            try { return Telegraph.Rect(o, d, len, w, time, ErMarkCol); }
            finally { Updating = saved; }
        }

        /// <summary>
        /// Shared exit for the coroutine attacks. It clears busy and the pose flags, zeroes the
        /// rig's pose weights, and enters Recover unless dead.
        /// </summary>
        void ErEnd()
        {
            busy = false;
            erAir = false; erLying = false; erContract = false; erVanished = false;
            if (erRig) { erRig.air = 0f; erRig.crouch = 0f; erRig.roar = 0f; erRig.rear = 0f; }
            if (!dead)
            {
                st = S.Recover;
                t = 0f;
            }
        }

        /// <summary>
        /// Starts from near's squared distance, or from -1 when near is missing so that any remote
        /// in range wins. It then keeps the farthest living remote within r. For example, near at 5
        /// and remotes at 8 and 20 with r = 15 gives the one at 8.
        /// </summary>
        Vector3 ErFarthestHero(Player near, float r)
        {
            var best = near ? near.Pos : Pos;
            float bd = near ? (near.Pos - Pos).sqrMagnitude : -1f;
            float r2 = r * r;
            foreach (var kv in Net.Remotes)
            {
                var rp = kv.Value;
                if (!rp || rp.dead) continue;
                var d = rp.Pos - Pos; d.y = 0f;
                float m = d.sqrMagnitude;
                if (m > r2 || m <= bd) continue;
                bd = m;
                best = rp.Pos;
            }
            best.y = 0f;
            return best;
        }

        /// <summary>
        /// True when the enemy is horizontally within PondR + 0.3 of erSite.
        /// </summary>
        bool ErInPond
        {
            get
            {
                var d = Pos - erSite; d.y = 0f;
                float r = LotusProps.PondR + 0.3f;
                return d.sqrMagnitude <= r * r;
            }
        }

        void ErLog(string what) { }

        /// <summary>
        /// By day, the pounce needs its cooldown, a distance of 4 to 16 and an open line; otherwise
        /// the gale is tried. At night, the burnt signature takes priority once half HP is due or
        /// erCourtNext has passed, then comets, then roar.
        /// </summary>
        void ThistleChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul)
        {
            desired = Approach(to, dist, attackRange, dt, ref spdMul);
            if (!ErReady) return;
            if (!ErNight)
            {
                if (erCdB <= 0f && dist >= 4f && dist <= 16f && Nav.LineOpen(Pos, p.Pos, navSize, false, true))
                    base.StartCoroutine(ThistlePounce(p));
                else if (erCdA <= 0f && dist <= RmWideAfter) ThistleGale(p);
                return;
            }
            if (ErSig && (erHalfDue || (erHalf && Time.time >= erCourtNext)))
                base.StartCoroutine(ThistleBurnt());
            else if (erCdC <= 0f && dist <= GoblinChase) ThistleComets(p);
            else if (erCdA <= 0f && dist <= 9f + p.radius) ThistleRoar(p);
        }

        /// <summary>
        /// Fires three parallel lanes 3.5 apart, starting 2 units behind the boss. Each lane's
        /// length comes from ErLen. Only the last lane is stored in tg and returns the state to
        /// Recover.
        /// </summary>
        void ThistleGale(Player p)
        {
            Vector3 d = Flat(p.Pos - Pos);
            BeginAttack(d);
            Vector3 side = Vector3.Cross(Vector3.up, d);
            float w = 1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            if (erRig) erRig.lash = 1f;
            for (int k = -1; k <= 1; k++)
            {
                Vector3 o = ErClamp(Pos, Pos - d * 2f + side * (k * 3.5f));
                float len = ErLen(o, d, 16f);
                bool last = k == 1;
                var m = Telegraph.Rect(o, d, len, 3f, w, ErCol, () =>
                {
                    ThistleCarry(o, d, len);
                    Fx.FireSpray(o + Vector3.up * 1.5f, d, Mathf.Max(6, Mathf.RoundToInt(len * 2.2f * MobilePerf.FxScale)), 12f);
                    Combat.Rect(o, d, len, 3f, Team.Enemy, u => ErHit(u, 0.8f, (u.Pos - o).normalized, 2.5f, 0f, 0f, 0f));
                    Snd("swing", 0.45f, 0.08f);
                    if (last) { st = S.Recover; t = 0f; }
                }, this);
                if (last) tg = m;
            }
            erCdA = 9f;
            atkCd = w + 0.4f;
            ErLog("gale");
        }

        /// <summary>
        /// Pushes living Puffseed enemies inside a lane 8 units along it and stuns them for at
        /// least 0.4 s. The lane is 1.5 plus the enemy's radius wide on each side.
        /// </summary>
        void ThistleCarry(Vector3 o, Vector3 d, float len)
        {
            Vector3 side = Vector3.Cross(Vector3.up, d);
            for (int k = 0; k < Active.Count; k++)
            {
                var e = Active[k];
                if (!e || e.dead || e.puppet || e.kind != EnemyKind.Puffseed || e.isProp || e.soulMode != SoulMode.None) continue;
                var rel = e.Pos - o; rel.y = 0f;
                float along = Vector3.Dot(rel, d);
                float across = Mathf.Abs(Vector3.Dot(rel, side));
                if (along < 0f || along > len || across > 1.5f + e.radius) continue;
                e.transform.position = World.Move(e.Pos, d * 8f, e.radius, out _);
                e.stunT = Mathf.Max(e.stunT, 0.4f);
            }
        }

        /// <summary>
        /// Runs in three stages: a coil, a leap to where the target stood, and a landing. busy
        /// stays true until ErEnd.
        /// </summary>
        IEnumerator ThistlePounce(Player p)
        {
            busy = true;
            erCdB = 8f;
            BeginAttack(p.Pos - Pos);
            float wm = ElyRule.WindupMul(this);
            float t = 0f, coil = VesselBlowTime * wm;
            if (erRig) erRig.lash = 1f;
            // The coil stops early on death or stun, and the abort check below then ends the
            // attack.
            while (t < coil && !dead && !Stunned)
            {
                t += Time.deltaTime;
                if (erRig) erRig.crouch = t / coil;
                yield return null;
            }
            if (dead || Stunned || !p || p.dead) { ErEnd(); yield break; }
            Vector3 land = p.Pos; land.y = 0f;
            if (Nav.SafeOn) land = Nav.ClampTeleport(Pos, land, navSize);
            float total = 1.4f * wm;
            AttackTokens.TakeHeavy(this, total);
            erAir = true;
            // Invulnerability covers the whole flight plus 0.15 s.
            invuln = total + 0.15f;
            if (erRig) { erRig.crouch = 0f; erRig.arcHeight = 14f; }
            Fx.Dust(Pos, 12, 3f, Game.CurrentMapDust);
            Snd("dash", 0.5f, 0.08f);
            bool done = false;
            // The landing is resolved when the shadow telegraph fires, and done lets the flight
            // loop exit.
            var shadow = Telegraph.Circle(land, 3.5f, total, ErCol, () =>
            {
                done = true;
                if (dead) return;
                transform.position = World.Resolve(World.NearestWalkable(land, 60), radius);
                erAir = false;
                invuln = 0f;
                ImpactFlash.Spawn(land + Vector3.up * 0.5f, Art.Hex("ffd27a"), 1.6f, 0.12f, false);
                Fx.Dust(land, 18, 4f, Game.CurrentMapDust);
                Combat.Circle(land, 3.5f, Team.Enemy, u => ErHit(u, 1.6f, u.Pos - land, 5f));
                Snd("heavy", 0.6f, 0.08f);
            }, this);
            t = 0f;
            // The loop also ends if the shadow disappears without firing. The lines after it clear
            // air and invuln in every case.
            while (!done && !dead && shadow)
            {
                t += Time.deltaTime;
                // Air rises over the first 0.3 s and falls over the last 0.15 s. For example, with
                // total 1.4, t = 0.15 gives 0.5 and t = 1.3 gives about 0.67.
                if (erRig) erRig.air = Mathf.Min(Mathf.Clamp01(t / 0.3f), Mathf.Clamp01((total - t) / 0.15f));
                yield return null;
            }
            erAir = false; invuln = 0f;
            if (erRig) erRig.air = 0f;
            if (done && !dead)
            {
                t = 0f;
                while (t < 0.8f && !dead)
                {
                    t += Time.deltaTime;
                    if (erRig) erRig.crouch = 1f - t / 0.8f;
                    yield return null;
                }
            }
            ErEnd();
        }

        /// <summary>
        /// Refills each empty or dead puff slot. Slot k spawns at k × 90° ± 20°, radius + 2.2 units
        /// from the boss. Spawning stops at the first failed spawn.
        /// </summary>
        void ThistleCourt()
        {
            if (erPuffs == null) return;
            var pl = Player.I;
            int fired = 0;
            for (int k = 0; k < erPuffs.Length; k++)
            {
                if (erPuffs[k] && !erPuffs[k].dead) continue;
                float a = (k * 90f + Random.Range(-20f, 20f)) * Mathf.Deg2Rad;
                var o = Pos + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * (radius + 2.2f);
                var m = MdSpawnMechanic(EnemyKind.Puffseed, o);
                if (!m) break;
                erPuffs[k] = m;
                fired++;
                if (pl) m.Aggro();
                Fx.Burst(m.Pos + Vector3.up * 0.5f, Art.Hex("fbf6ea"), 6, 2f, 0.07f, 0.8f, 0.6f);
            }
            if (fired > 0)
            {
                Snd("chime", 0.25f, 0.08f);
                ErLog("court " + fired);
            }
        }

        /// <summary>
        /// A 90° cone 9 units long, aimed at the player's position when it starts.
        /// </summary>
        void ThistleRoar(Player p)
        {
            Vector3 o = Pos;
            Vector3 d = Flat(p.Pos - o);
            BeginAttack(d);
            float w = 1.1f * ElyRule.WindupMul(this);
            AttackTokens.TakeHeavy(this, w);
            if (erRig) erRig.roar = 1f;
            tg = Telegraph.Cone(o, d, 9f, 90f, w, ErCol, () =>
            {
                if (erRig) erRig.roar = 0f;
                Fx.FireSpray(o + Vector3.up * 3f + d * 1.8f, d,
                    Mathf.Max(4, Mathf.RoundToInt(RmWideAfter * MobilePerf.FxScale)), RmWideAfter, 0.5f, SquashDur);
                Combat.Cone(o, d, 9f, 90f, Team.Enemy, u => ErHit(u, 1.4f, d, 4f));
                Snd("roar", 0.6f, 0.08f);
                st = S.Recover;
                t = 0f;
            }, this);
            erCdA = 6f;
            atkCd = w + 0.4f;
            ErLog("roar");
        }

        /// <summary>
        /// Places six circles along the line to the farthest hero, from 3 units out to a distance
        /// clamped between 6 and 18. They detonate 0.25 s apart, scaled by the windup multiplier.
        /// For example, a hero 10 away gives centres at 3, 4.8, 6.6, 8.4, 10.2 and 12.
        /// </summary>
        void ThistleComets(Player p)
        {
            Vector3 end = ErFarthestHero(p, RmSeen);
            Vector3 d = Flat(end - Pos);
            BeginAttack(d);
            float wm = ElyRule.WindupMul(this);
            float dist = Mathf.Clamp((end - Pos).magnitude + 2f, 6f, 18f);
            for (int k = 0; k < 6; k++)
            {
                Vector3 c = ErClamp(Pos, Pos + d * Mathf.Lerp(3f, dist, k / 5f));
                bool last = k == 5;
                var m = Telegraph.Circle(c, 2f, (1f + 0.25f * k) * wm, ErCol, () =>
                {
                    Fx.Fire(c + Vector3.up * 0.3f, Mathf.Max(3, Mathf.RoundToInt(8f * MobilePerf.FxScale)), TallyWalk, 1.4f, 0.14f);
                    Combat.Circle(c, 2f, Team.Enemy, u => ErHit(u, 1f, u.Pos - c, 3f));
                    Snd("fire", 0.3f, 0.08f);
                    if (last) { st = S.Recover; t = 0f; }
                }, this);
                if (last) tg = m;
            }
            erCdC = 9f;
            atkCd = 1f * wm + 0.3f;
            ErLog("comets");
        }
    }
}
