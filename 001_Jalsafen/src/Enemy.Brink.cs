/*
 * Gives the enemy kinds handled here their death and despawn effects, a bit-packed stance that can
 * be written and read back, kit multipliers and per-frame flair, with the Brink kinds (Pipechoir
 * to Pyrehowdah) getting the most. Time-limited states are stored as absolute Time.time deadlines
 * such as bkSilenceUntil, and the stance, kit, cosmetic and damage code all read them. BrinkKit
 * turns the night, topple, taunt and reload state into attack and speed multipliers. BrinkFlair
 * drives the rig each frame, rebuilds the kit when BkKitKeyNow changes, and runs PipeTick or
 * MasqTick at about 4 Hz. PipeTick in turn buffs nearby partners.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace Jalsafen {
public partial class Enemy : Unit {

    /// <summary>
    /// Plays a kind-specific vanish effect, then releases the mark and hands the enemy back through
    /// ElyEcoTakeBack. The dead guard stops a corpse from vanishing twice.
    /// </summary>
    private void BornGone() {
        if (dead) return;
        // The effect centre is half the height but at least 0.4 up, so short units don't emit at
        // ground level.
        var c = Pos + Vector3.up * Mathf.Max(0.4f, height * 0.5f);
        switch (kind) {
            case EnemyKind.CinderFinch:
                if (bnGoChest) Fx.Burst(c + Vector3.up * 0.9f, Art.Hex("f2ead8"), 8, 2.5f, 0.08f, 0.6f, 0.9f);
                else Fx.Burst(c + Vector3.up * 3f, Art.Hex("8a82a0"), 6, 1.5f, 0.06f, 0.6f, 0.6f);
                break;
            case EnemyKind.Seepling: Fx.Smoke(Pos + Vector3.up * 0.1f, 3, 0.4f, Art.Hex("6a3a6a")); break;
            case EnemyKind.Unmasked: Fx.Glow(c, Art.Hex("8a82a0"), 12, 0.8f, 1.6f, 0.10f, TallyWalk); break;
            default: Fx.Glow(c, Art.Hex("fff4d6"), 6, 0.4f, TallyWalk, 0.08f, 0.8f); break;
        }
        UnmMarkRelease();
        ElyEcoTakeBack(this, false);
    }

    /// <summary>
    /// Kills the enemy outright and credits the local player only if they are alive, not a ghost,
    /// and landed a hit within the last 14 seconds. Otherwise Die gets null.
    /// </summary>
    private void BornDawnKill() {
        if (dead) return;
        bnDawnPhase = 0;
        var pl = Player.I;
        var by = pl && !pl.dead && !pl.ghost && Time.time - localHitT <= 14f ? pl : (Unit)null;
        // The tg object is destroyed and cleared, and hp and dead are set, before Die runs.
        if (tg) { Destroy(tg.gameObject); tg = null; }
        hp = 0; dead = true;
        Die(by);
    }

    private bool BornDieEarly()        { return false; }
    private void BornDie(bool credit) {
        var c = Pos + Vector3.up * Mathf.Max(0.3f, height * 0.5f);
        switch (kind) {
            case EnemyKind.Seepling:
                Fx.Smoke(Pos + Vector3.up * 0.15f, 4, 0.5f, Art.Hex("6a3a6a"));
                Snd("squelch", 0.3f); break;
            case EnemyKind.UnclaimedHand:
                Fx.Burst(c + Vector3.up * 0.7f, Art.Hex("ff8a2a"), 6, 2.5f, 0.06f, 0.4f, 0.5f);
                Snd("clank", VesselBlowTime); break;
            case EnemyKind.CinderFinch:
                Fx.Burst(Pos + Vector3.up * TallyWalk, Art.Hex("f2ead8"), 8, 2.5f, 0.07f, 0.4f, 0.4f);
                Fx.Burst(Pos + Vector3.up * TallyWalk, Art.Hex("5a5266"), 10, 1.6f, 0.06f, 0.9f, 0.9f);
                break;
            case EnemyKind.Unmasked:
                Fx.Glow(Pos + Vector3.up * 1.5f, Art.Hex("8a82a0"), 12, 0.9f, 2.2f, 0.12f, 1.4f);
                Snd("thud", 0.45f); Snd("clank", 0.3f); break;
            case EnemyKind.Lanternbearer:
                Fx.Burst(Pos + Vector3.up * 1.6f, Art.Hex("f2eee2"), 12, 3.5f, 0.10f, 1.1f, 1.4f); break;
        }
        if (elyDawnstruck) Fx.Ring(Pos + Vector3.up * VesselLungeTime, Art.Hex("fff4d6"), TallyWalk, 12, 4f, false, 0.10f);
        UnmMarkRelease();
    }

    private void BornOnFace(bool night) { if (!night) bnCling = false; }

    /// <summary>
    /// Packs the kind's transient state into bits. Bit 8 (going) is shared by every kind.
    /// BornApplyStance decodes this exact layout, so the two must change together.
    /// </summary>
    private int BornStance() {
        int s = 0; float t = Time.time;
        switch (kind) {
            case EnemyKind.Seepling:      if (bnCling) s |= 1; break;
            // Only bnAct values 1 and 2 are encoded, and only one can be set at a time.
            case EnemyKind.UnclaimedHand: if (bnAct == 1) s |= 1; if (bnAct == 2) s |= 2; break;
            case EnemyKind.CinderFinch:   if (bnDiving) s |= 1; if (bnGoChest) s |= 2; break;
            case EnemyKind.Unmasked:      if (t < bnPulseUntil) s |= 1; if (bnAct == 3) s |= 2; if (bnAct == 4) s |= 4; break;
            case EnemyKind.Lanternbearer: if (t < bnFightUntil) s |= 1; if (bnAct == 5) s |= 4; break;
        }
        if (bnGoing) s |= 8;
        return s;
    }

    /// <summary>
    /// Restores state from BornStance bits. Timer flags have no duration in the bits, so they
    /// become fresh deadlines from now.
    /// </summary>
    private void BornApplyStance(int bits) {
        float t = Time.time;
        switch (kind) {
            case EnemyKind.Seepling:      bnCling = (bits & 1) != 0; break;
            // If both bits arrive, bit 1 wins. 3 (bits 1 and 2) decodes to bnAct 1.
            case EnemyKind.UnclaimedHand: bnAct = (bits & 1) != 0 ? 1 : (bits & 2) != 0 ? 2 : 0; break;
            case EnemyKind.CinderFinch:   bnDiving = (bits & 1) != 0; bnGoChest = (bits & 2) != 0; break;
            case EnemyKind.Unmasked:
                if ((bits & 1) != 0) {
                    // The pulse start moves only when the earlier pulse has already lapsed.
                    // Repeated updates then extend the pulse without restarting its animation.
                    if (t >= bnPulseUntil) bnPulseStart = t;
                    bnPulseUntil = t + VesselBlowTime;
                }
                // Bit 2 takes precedence over bit 4 when choosing bnAct.
                bnAct = (bits & 2) != 0 ? 3 : (bits & 4) != 0 ? 4 : 0;
                break;
            case EnemyKind.Lanternbearer: bnFightUntil = (bits & 1) != 0 ? t + 0.5f : 0; bnAct = (bits & 4) != 0 ? 5 : 0; break;
        }
        // Going is latched: bnRig.Go runs only on the first update that carries bit 8. Clearing
        // the bit later does not reset bnGoing.
        if ((bits & 8) != 0 && !bnGoing) {
            bnGoing = true;
            if (bnRig) bnRig.Go(bnGoChest, kind == EnemyKind.CinderFinch ? (bnGoChest ? 0.9f : TallyWalk) : kind == EnemyKind.Unmasked ? 0.7f : 0.6f);
        }
    }

    private void BornEco(float dt) {
    }

    [Conditional("DRARIRA_QA"), Conditional("UNITY_EDITOR")]
    private void BnLog(string what) {
        // The invariant culture keeps the decimal separator fixed whatever the machine locale is.
        // T=12.345 prints as "T=12.3".
        var inv = CultureInfo.InvariantCulture;
        UnityEngine.Debug.Log("[ELYM9] " + kind + " #" + netId + " " + what + " T=" + ElyClock.T.ToString("0.0", inv));
    }

    private bool BornQaFire(string attack) {
        return false;
    }

    /// <summary>
    /// Relies on the enum order: every kind declared between Pipechoir and Pyrehowdah counts as a
    /// Brink kind.
    /// </summary>
    private bool IsBrinkKind { get { return kind >= EnemyKind.Pipechoir && kind <= EnemyKind.Pyrehowdah; } }
    private Color BkCol { get { return rare ? Telegraph.RareColor : Telegraph.EnemyColor; } }
    private bool BkNight { get { return elyNight && !elyUnturned; } }
    private bool BkHeld { get { return false; } }
    /// <summary>
    /// An attack may start only when the cooldown has expired and the unit is not busy, dawnstruck
    /// or stunned. The rule and turn checks must allow it, and the silence, topple and reload
    /// deadlines must all have passed.
    /// </summary>
    private bool BkReady { get { float T = Time.time; return !BkHeld && atkCd <= 0f && !busy && !elyDawnstruck && !Stunned && ElyRule.CanStartAttack(this) && !ElyTurn.HoldsAttacks(this) && T >= bkSilenceUntil && T >= bkToppleUntil && T >= bkReloadUntil; } }
    private static float BkTempo   { get { return LiveConfig.F("ely.pipe.tempo", 0.10f, 0f, VesselLungeTime); } }
    private static float BkRequiem { get { return LiveConfig.F("ely.pipe.requiem", 0.10f, 0f, VesselLungeTime); } }
    private static float BkTaunt   { get { return LiveConfig.F("ely.masquer.taunt", 1.4f, TallyWalk, 1.6f); } }
    private static float BkReload  { get { return LiveConfig.F("ely.howdah.reload", 1.3f, 1.1f, 1.5f); } }
    private static float BkTopple  { get { return LiveConfig.F("ely.rue.topple", 1.4f, TallyWalk, 1.6f); } }
    private static float BkSpinBonus { get { return LiveConfig.F("ely.rue.spinup", 1.3f, 1.1f, 1.5f); } }

    /// <summary>
    /// Returns the base stats for the four Brink kinds. For any other kind it returns false with a
    /// default def, so callers must check the result.
    /// </summary>
    private static bool BrinkDef(EnemyKind k, out EnemyDef d) {
        switch (k) {
            case EnemyKind.Pipechoir:     d = new EnemyDef { name = "Pipechoir",  arch = Archetype.Ranged, hp = 2400, dmg = 130, speed = 2f, range = 14, xp = 440,  radius = 1.3f, height = 3.0f, aggro = 16, element = Element.Arcane  }; return true;
            case EnemyKind.Ruewheel:      d = new EnemyDef { name = "Ruewheel",   arch = Archetype.Lunge,  hp = 3000, dmg = 160, speed = 3f, range = 3,  xp = 520,  radius = TallyWalk,  height = 2.2f, aggro = 14, element = Element.Physical}; return true;
            case EnemyKind.Masquer:       d = new EnemyDef { name = "Masquer",    arch = Archetype.Lunge,  hp = 1900, dmg = 140, speed = 6f, range = 2.8f,xp = 420,  radius = 0.7f,  height = 2.0f, aggro = 16, element = Element.Physical}; return true;
            case EnemyKind.Pyrehowdah:    d = new EnemyDef { name = "Pyrehowdah", arch = Archetype.Slam,   hp = 4700, dmg = 175, speed = 2.6f,range = 4,  xp = 700,  radius = 1.7f,  height = 3.4f, aggro = 13, element = Element.Physical}; return true;
            default: d = default; return false;
        }
    }
    private static bool BrinkNight(EnemyKind k, out ElyNightDef n) {
        switch (k) {
            case EnemyKind.Pipechoir:     n = new ElyNightDef { name = "Pipechoir",  overlay = "ely_pipechoir",  speed = 1f,          window = 1.4f,      role = ElyRole.Standard, element = Element.Fire }; return true;
            case EnemyKind.Ruewheel:      n = new ElyNightDef { name = "Ruewheel",   overlay = "ely_ruewheel",   speed = 3f,          window = 1.3f,      role = ElyRole.Heavy,    element = Element.Fire }; return true;
            case EnemyKind.Masquer:       n = new ElyNightDef { name = "Masquer",    overlay = "ely_masquer",    speed = 1.19999993f, window = TallyWalk, role = ElyRole.Standard, element = Element.Fire }; return true;
            case EnemyKind.Pyrehowdah:    n = new ElyNightDef { name = "Pyrehowdah", overlay = "ely_pyrehowdah", speed = 1.30769241f, window = 1.4f,      role = ElyRole.Heavy,    element = Element.Fire }; return true;
            default: n = default; return false;
        }
    }
    /// <summary>
    /// Gives the night multiplier that BrinkKit applies. For a kind not listed here it returns 1,
    /// which changes nothing.
    /// </summary>
    private static float BrinkNightTake(EnemyKind k) {
        switch (k) {
            case EnemyKind.Pipechoir:     return LiveConfig.F("ely.pipe.nightTake", 1.0f, 0.8f, TallyWalk);
            case EnemyKind.Ruewheel:      return LiveConfig.F("ely.rue.nightTake", 1.06f, 0.8f, TallyWalk);
            case EnemyKind.Masquer:       return LiveConfig.F("ely.masquer.nightTake", 1.0f, 0.8f, TallyWalk);
            case EnemyKind.Pyrehowdah:    return LiveConfig.F("ely.howdah.nightTake", 0.93f, 0.8f, TallyWalk);
            default: return 1f;
        }
    }

    /// <summary>
    /// Builds the Brink rig and makes it the current rig. If the build fails it returns false and
    /// skips overlay prebuilding and track warming.
    /// </summary>
    private bool BrinkVisual(float scale) {
        bkRig = ElyRigs.BuildBrink(visual, this, kind, scale, corrupted);
        if (!bkRig) return false;
        crig = bkRig;
        ElyKit.PrebuildOverlays(this, ElySpec.KindStem(kind));
        BrinkTracks.Warm();
        return true;
    }

    /// <summary>
    /// Resets rig drives and every timed state when the unit changes face. The spun-up flag
    /// survives into night and is cleared only when day returns.
    /// </summary>
    private void BrinkOnFace(bool night) {
        if (bkRig) bkRig.ResetDrives();
        bkSpinUntil = bkTauntUntil = bkReloadUntil = 0f;
        // -99 puts the last heading time far in the past, so any elapsed-time check against it
        // passes straight away.
        bkHeadingAt = -99f;
        if (!night) bkSpunUp = false;
        // Puppets keep the bellows count and never rebuild the kit here. Only the non-puppet path
        // resets and reapplies them.
        if (puppet || spawningPuppet) return;
        bkBellowsN = 0;
        if (kind == EnemyKind.Masquer && night) bkWelcomeAt = Time.time + 2f;
        BrinkKit();
    }

    /// <summary>
    /// Combines the multipliers before sending them to ElyRule.SetKit. At night a config value
    /// below 1 lowers attack, and one of 1 or more raises speed. For example, a Pyrehowdah value of
    /// 0.93 gives atkMul 0.93, and a Ruewheel value of 1.06 gives spdMul 1.06. The topple, taunt
    /// and reload factors then multiply spdMul while their deadlines are active.
    /// </summary>
    private void BrinkKit() {
        if (puppet || spawningPuppet || !IsBrinkKind) return;
        float atkMul = 1f, spdMul = 1f;
        float t = Time.time;
        if (BkNight) {
            float nt = BrinkNightTake(kind);
            if (nt < 1f) atkMul *= nt; else spdMul *= nt;
        }
        if (t < bkToppleUntil) spdMul *= BkTopple;
        if (t < bkTauntUntil)  spdMul *= BkTaunt;
        if (t < bkReloadUntil) spdMul *= BkReload;
        // Records the key the kit was built from, so BrinkFlair can tell when a deadline lapses
        // and rebuild.
        bkKitKey = BkKitKeyNow;
        ElyRule.SetKit(this, atkMul, spdMul);
    }

    /// <summary>
    /// Bit 1 is night, 2 topple, 4 taunt and 8 reload. Night with an active taunt gives 5.
    /// </summary>
    private int BkKitKeyNow {
        get {
            float t = Time.time;
            return (BkNight ? 1 : 0) | (t < bkToppleUntil ? 2 : 0) | (t < bkTauntUntil ? 4 : 0) | (t < bkReloadUntil ? 8 : 0);
        }
    }

    private int BrinkStance() {
        int s = 0;
        float t = Time.time;
        switch (kind) {
            case EnemyKind.Pipechoir: if (t < bkSilenceUntil) s |= 1; break;
            case EnemyKind.Ruewheel:  if (t < bkToppleUntil) s |= 1; if (bkSpunUp) s |= 2; if (t < bkSpinUntil) s |= 4; break;
            case EnemyKind.Masquer:   if (t < bkTauntUntil) s |= 1; break;
            case EnemyKind.Pyrehowdah:if (t < bkReloadUntil) s |= 1; break;
        }
        return s;
    }

    /// <summary>
    /// Turns each set flag into a deadline half a second ahead, so a flag lapses by itself unless a
    /// later update refreshes it. A clear flag ends the state at once.
    /// </summary>
    private void BrinkApplyStance(int bits) {
        float to = Time.time + 0.5f;
        bool b1 = (bits & 1) != 0;
        switch (kind) {
            case EnemyKind.Pipechoir:      bkSilenceUntil = b1 ? to : 0f; break;
            case EnemyKind.Ruewheel:       bkToppleUntil = b1 ? to : 0f; bkSpunUp = (bits & 2) != 0; bkSpinUntil = (bits & 4) != 0 ? to : 0f; break;
            case EnemyKind.Masquer:        bkTauntUntil = b1 ? to : 0f; break;
            case EnemyKind.Pyrehowdah:     bkReloadUntil = b1 ? to : 0f; break;
        }
    }

    /// <summary>
    /// Runs per-frame Brink behaviour. Rig flags and effects run for puppets too, but cooldowns,
    /// kit refresh and the behaviour tick run only on the simulating side.
    /// </summary>
    private void BrinkFlair(float dt) {
        if (!bkRig) return;
        float t = Time.time;
        bool night = BkNight;
        // Runs once per enemy: a non-rare elite or corrupted enemy has its glow cleared to black
        // the first time this runs.
        if (!bkWashCleared) {
            bkWashCleared = true;
            if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
        }
        bkRig.silenced = t < bkSilenceUntil;
        bkRig.topple = t < bkToppleUntil;
        bkRig.spinning = t < bkSpinUntil;
        bkRig.taunt = t < bkTauntUntil;
        bkRig.reload = t < bkReloadUntil;
        BkHush(dt, night);
        BkShowFx();
        BkCosmetic(dt, night);
        if (puppet) return;
        // The attack cooldowns run faster or slower with the eco attack-speed multiplier. The spin
        // cooldown always runs on plain dt.
        float cd = dt * ElyEcoMul(ElyEcoStat.AttackSpeed);
        bkCdA -= cd; bkCdB -= cd; bkCdC -= cd; bkCdD -= cd;
        bkSpinCd -= dt;
        if (BkKitKeyNow != bkKitKey) BrinkKit();
        // Clears a leftover rig action once the unit is free and back in chase, idle or return.
        if (!busy && bkRig.act != 0 && (st == S.Chase || st == S.Idle || st == S.Return)) bkRig.act = 0;
        bkTickT -= dt;
        if (bkTickT > 0f) return;
        // Repeats about four times a second, offset by the low bits of netId so units don't tick
        // together. netId 7 gives 0.25 + 3 × 0.01 = 0.28 s.
        bkTickT = 0.25f + (netId & 3) * 0.01f;
        switch (kind) {
            case EnemyKind.Pipechoir: PipeTick(night); break;
            case EnemyKind.Masquer:   MasqTick(night); break;
        }
    }

    /// <summary>
    /// Updates the hushed look on the same staggered quarter-second timer. Hush is possible only at
    /// night and not while dawnstruck.
    /// </summary>
    private void BkHush(float dt, bool night) {
        bkHushT -= dt;
        if (bkHushT > 0f) return;
        bkHushT = 0.25f + (netId & 3) * 0.013f;
        bool hushed = false;
        if (night && !elyDawnstruck) {
            // Puppets work out hush from the local light check. Other units ask ElyRule.
            if (puppet) hushed = ElyLight.InLight(Pos, out int _, out int _);
            else hushed = ElyRule.Hushed(this);
        }
        bkRig.SetHushed(hushed);
    }

    /// <summary>
    /// Plays cosmetic effects only within 30 units of the player. Beyond that, or when dead, it
    /// does nothing.
    /// </summary>
    private void BkCosmetic(float dt, bool night) {
        var p = Player.I;
        if (!p || (p.Pos - Pos).sqrMagnitude > 30f * 30f || dead) return;
        float t = Time.time;
        switch (kind) {
            case EnemyKind.Pipechoir:
                // A puppet counts as idle when its netCode is 0 and it is nearly still. Otherwise
                // the state machine decides.
                bool idle = puppet ? netCode == 0 && Velocity.sqrMagnitude < 0.3f : st == S.Idle;
                // No chord plays while moving, before the next chord time, while silenced, or
                // while a turn show is running.
                if (!idle || t < bkChordAt || t < bkSilenceUntil || ElyTurn.ShowU(this) >= 0f) break;
                // Chords repeat every 4 s plus up to 0.35 s of netId-based offset. The chime is
                // audible only within 22 units, though the glow still plays.
                bkChordAt = t + 4f + (netId & 7) * 0.05f;
                if ((p.Pos - Pos).sqrMagnitude < 22f * 22f) Sfx.PlayAt("chime", Pos, 0.15f, 0.06f + (netId & 7) * 0.02f);
                bkRig.Hum();
                Fx.Glow(Pos + Vector3.up * 2.6f * bkRig.ScaleOf, night ? Art.Hex("ffb04a") : Art.Hex("fff4d6"), 2, 0.6f, 0.6f, 0.06f, 0.6f);
                break;
            case EnemyKind.Ruewheel:
                // While spinning, sparks fire at about 14 per second, since dt × 14 is the chance
                // per frame. The break skips the night trail on that frame.
                if (t < bkSpinUntil && UnityEngine.Random.value < dt * 14f) {
                    Fx.Burst(Pos + Vector3.up * 0.15f - transform.forward * 0.4f, Art.Hex("ffb04a"), 2, 3.5f, 0.06f, 0.3f, 0.6f);
                    break;
                }
                if (night && bkRig.SpeedNow > 5f && UnityEngine.Random.value < dt * 6f)
                    Fx.Burst(Pos + Vector3.up * 0.1f, Art.Hex("ff9a34"), 1, 2f, 0.05f, VesselBlowTime, 0.4f);
                break;
            case EnemyKind.Pyrehowdah:
                if (!night && Mathf.Abs(bkRig.TurnRate) > 70f && UnityEngine.Random.value < dt * 3f)
                    ElyTurnFx.Petals(Pos + Vector3.up * 3.2f * bkRig.ScaleOf, 0.5f, 2);
                break;
        }
    }

    /// <summary>
    /// Fires each beat at most once per show. It returns true only the first time a bit is set in
    /// bkShowFx.
    /// </summary>
    private bool BkOnce(int bit) {
        if ((bkShowFx & bit) != 0) return false;
        bkShowFx |= bit;
        return true;
    }

    /// <summary>
    /// Plays the turn-show beats as the show progress u passes set thresholds. A negative u means
    /// no show, and marks the next one as new so its beat bits reset.
    /// </summary>
    private void BkShowFx() {
        float u = ElyTurn.ShowU(this);
        if (u < 0f) { bkShowSeen = false; return; }
        if (!bkShowSeen) { bkShowSeen = true; bkShowFx = 0; }
        // Beats play only on a show that leads into night.
        if (!ElyTurn.ShowToNight(this)) return;
        Vector3 p = Pos;
        float sc = bkRig ? bkRig.ScaleOf : 1f;
        switch (kind) {
            case EnemyKind.Pipechoir:
                for (int i = 0; i < 3; i++) {
                    // Three glows at u of 0.40, 0.53 and 0.66, using bits 1, 2 and 4, spread left
                    // to right across the body.
                    if (u >= 0.4f + i * 0.13f && BkOnce(1 << i)) {
                        Fx.Glow(p + Vector3.up * (2.4f + i * VesselLungeTime) * sc + transform.right * (i - 1) * 0.8f * sc, Art.Hex("e0b04a"), 2, VesselLungeTime, 0.5f, 0.06f, 0.4f);
                        if (ElyTurnFx.StingAllowed(p)) Sfx.PlayAt("chime", p, 0.12f, 0.02f + i * 0.08f);
                    }
                }
                break;
            case EnemyKind.Ruewheel:
                if (u >= 0.25f && BkOnce(1)) Fx.Dust(p, 8, 2.2f, Game.CurrentMapDust);
                if (u >= 0.5f && BkOnce(2)) Fx.Fire(p + Vector3.up * TallyWalk * sc, 3, 1f, 0.6f, 0.12f);
                if (u >= 0.8f && BkOnce(4)) Fx.Burst(p + Vector3.up * 0.8f * sc, Art.Hex("3a3044"), 10, 2.6f, 0.10f, 0.8f, 0.3f);
                break;
            case EnemyKind.Masquer:
                if (u >= 0.72f && BkOnce(1)) {
                    Fx.Glow(p + Vector3.up * 1.3f * sc + transform.right * 0.5f * sc, Art.Hex("fff4d6"), 2, VesselLungeTime, 0.3f, 0.06f, 0.3f);
                    if (ElyTurnFx.StingAllowed(p)) Sfx.PlayAt("dash", p, 0.15f, 0.08f);
                }
                if (u >= 0.78f && BkOnce(2)) Fx.Fire(p + Vector3.up * 0.6f * sc, 2, 0.5f, 0.4f, 0.1f);
                break;
            case EnemyKind.Pyrehowdah:
                if (u >= 0.3f && BkOnce(1)) Fx.Burst(p + Vector3.up * 2f * sc, Art.Hex("e8dcc4"), 6, 2.4f, 0.10f, 0.6f, 0.3f);
                for (int i = 0; i < 3; i++) {
                    // 2 << i gives bits 2, 4 and 8 at u of 0.53, 0.60 and 0.67, clear of bit 1 and
                    // bit 16.
                    if (u >= 0.53f + i * 0.07f && BkOnce(2 << i))
                        Fx.Glow(p + Vector3.up * (3.6f + i * 0.6f) * sc, Art.Hex("ffd27a"), 2, 0.3f, 0.6f, 0.07f, 0.5f);
                }
                if (u >= 0.92f && BkOnce(16)) Fx.Ring(p, Game.CurrentMapDust, 3.4f * sc, 14, 4f, false, 0.14f);
                break;
        }
    }

    /// <summary>
    /// While BkHeld, the unit stands still. Otherwise the chase goes to the kind's routine, and
    /// unknown kinds use the placeholder chase.
    /// </summary>
    private void BrinkChase(Player t, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
        if (BkHeld) { desired = Vector3.zero; spdMul = 0f; return; }
        switch (kind) {
            case EnemyKind.Pipechoir:  PipeChase(t, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.Ruewheel:   RueChase(t, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.Masquer:    MasqChase(t, to, dist, dt, ref desired, ref spdMul); break;
            case EnemyKind.Pyrehowdah: HowdahChase(t, to, dist, dt, ref desired, ref spdMul); break;
            default:                   ElyPlaceholderChase(t, to, dist, dt, ref desired, ref spdMul); break;
        }
    }

    private void BrinkDamage(ref Hit h) {
        // Damage over time, sourceless hits and ghost sources never trigger these reactions.
        if (h.isDot || !h.source || Ghosts.Is(h.source)) return;
        float t = Time.time;
        switch (kind) {
            case EnemyKind.Pipechoir:
                // Pipechoir counts only player hits from behind, with a dot product against
                // forward below -0.7071. Hits while silenced or in a rule window don't count.
                if (h.source.team != Team.Player || t < bkSilenceUntil || ElyRule.InWindow(this)) break;
                Vector3 s = Flat(h.source.Pos - Pos);
                if (Vector3.Dot(transform.forward, s) >= -0.7071f) break;
                // The count restarts when more than 4 s have passed since the first counted hit.
                // Hits at 0, 1, 2 and 3 s reach 4 and silence it. A hit at 5 s after one at 0
                // starts a new count of 1.
                if (t - bkBellowsT0 > 4f) { bkBellowsT0 = t; bkBellowsN = 0; }
                bkBellowsN++;
                Fx.Dust(Pos - transform.forward * (radius + VesselLungeTime) + Vector3.up * 1.1f, 3, TallyWalk, new Color(0.62f, 0.6f, 0.66f, 0.80f));
                if (bkBellowsN < 4) break;
                bkBellowsN = 0;
                PipeSilence();
                break;
            case EnemyKind.Ruewheel:
                // Ruewheel topples only on a hit with knock of at least 6 that comes from the
                // side, where the absolute dot product with right is at least 0.6428. It can't
                // topple again while already toppled or in a rule window.
                if (h.knock < 6f || t < bkToppleUntil || ElyRule.InWindow(this)) break;
                if (Mathf.Abs(Vector3.Dot(Flat(h.source.Pos - Pos), transform.right)) < 0.6428f) break;
                RueTopple(2f);
                break;
        }
    }

    private bool BrinkDieEarly()        { return false; }
    /// <summary>
    /// Picks death effects by kind and by night or day. Pyrehowdah and any other kind use the
    /// default branch.
    /// </summary>
    private void BrinkDie(bool credit) {
        bool night = BkNight;
        Vector3 c = Pos + Vector3.up * height * 0.5f;
        switch (kind) {
            case EnemyKind.Pipechoir:
                if (night) {
                    Fx.Burst(c, Art.Hex("3a3044"), 10, 3.2f, 0.11f, 0.7f, 0.6f); Fx.Glow(c + Vector3.up, Art.Hex("ff8a2a"), 6, radius, 1.4f, 0.08f, 0.8f); Snd("thud", VesselBlowTime);
                } else {
                    Snd("chime", 0.3f, 0.02f); Fx.Burst(c + Vector3.up * 0.8f, Art.Hex("f2ead8"), 6, 1.8f, 0.08f, 1f, 0.3f);
                }
                break;
            case EnemyKind.Ruewheel:
                if (night) {
                    ElyTurnFx.Shatter(this, 6);
                    Fx.Glow(c, Art.Hex("ff9a34"), 6, radius, 1.4f, 0.07f, 0.8f); Snd("thud", 0.4f);
                } else { ElyTurnFx.Petals(Pos, radius + 0.3f, 8); Snd("hit", 0.3f); }
                break;
            case EnemyKind.Masquer:
                if (night) {
                    Fx.Burst(c, Art.Hex("2a2232"), 8, 2.6f, 0.10f, 0.7f, VesselLungeTime);
                    Fx.Glow(c - Vector3.up * 0.4f, Art.Hex("ff8a2a"), 4, 0.5f, TallyWalk, 0.06f, 0.7f);
                    Snd("thud", 0.3f);
                } else { ElyTurnFx.Petals(Pos, 0.7f, 6); Snd("hit", 0.25f); }
                break;
            default:
                if (night) {
                    Fx.Fire(Pos + Vector3.up * 4f, 6, 0.8f, 1.4f, 0.16f);
                    Fx.Burst(c + Vector3.up, Art.Hex("3a3044"), 10, 3.4f, 0.12f, 0.8f, 0.5f); Snd("thud", 0.45f);
                } else { ElyTurnFx.Petals(Pos, radius + 0.6f, 10); Snd("hit", 0.3f); }
                break;
        }
    }

    /// <summary>
    /// An idle Masquer, checked every 0.75 s, looks for a calm Masquer within 7 units in the same
    /// day or night state. It then walks to a point on a circle around their midpoint.
    /// </summary>
    private void BrinkEco(float dt) {
        if (kind != EnemyKind.Masquer || busy || st != S.Idle) return;
        bkEcoT -= dt;
        if (bkEcoT > 0f) return;
        bkEcoT = 0.75f;
        var partner = ElyEcoNearest(EnemyKind.Masquer, 7f, ElyEcoNeed.Calm | (BkNight ? ElyEcoNeed.Night : ElyEcoNeed.Day));
        if (!partner) return;
        Vector3 mid = (Pos + partner.Pos) * 0.5f; mid.y = 0f;
        Vector3 off = Pos - mid; off.y = 0f;
        // If the two stand on the same spot, a heading from netId is used instead. netId 5 gives 5
        // × 45 = 225 degrees.
        if (off.sqrMagnitude < 0.01f) off = Quaternion.Euler(0f, (netId & 7) * 45f, 0f) * Vector3.forward;
        bkDanceAng = 28f;
        // The goal is the unit's own bearing from the midpoint, turned 28 degrees, at radius
        // TallyWalk.
        Vector3 dest = mid + Quaternion.Euler(0f, bkDanceAng, 0f) * off.normalized * TallyWalk;
        ElyEcoGo(dest, 0.7f);
    }

    /// <summary>
    /// Only runs within 45 units of the player, and not while silenced, dawnstruck or busy with a
    /// turn. Tempo repeats every 2 s. Requiem needs night and a hunting state, repeats every 8 s,
    /// and won't play while hushed.
    /// </summary>
    private void PipeTick(bool night) {
        float t = Time.time;
        var p = Player.I;
        if (!p || (p.Pos - Pos).sqrMagnitude > 45 * 45) return;
        if (t < bkSilenceUntil || elyDawnstruck || ElyTurn.Busy(this)) return;
        if (t >= bkTempoAt)   { bkTempoAt = t + 2f; PipeTempo(); }
        bool hunting = st == S.Chase || st == S.Windup || st == S.Recover;
        if (night && hunting && t >= bkRequiemAt && !ElyRule.Hushed(this)) { bkRequiemAt = t + 8f; PipeRequiem(); }
    }

    /// <summary>
    /// Buffs the attack speed of each eco partner within 10 flat units for 4 s. Masquers also get a
    /// move buff. The rig hums only if at least one partner was buffed.
    /// </summary>
    private void PipeTempo() {
        float pct = BkTempo;
        int n = 0;
        for (int i = 0; i < Active.Count; i++) {
            Enemy other = Active[i];
            if (!ElyEcoPartner(other)) continue;
            Vector3 d = other.Pos - Pos; d.y = 0f;
            if (d.sqrMagnitude > 10f * 10f) continue;
            other.ElyEcoBuff(ElyEcoStat.AttackSpeed, 165, pct, 4f);
            if (other.kind == EnemyKind.Masquer) other.ElyEcoBuff(ElyEcoStat.Move, 165, VesselLungeTime, 4f);
            n++;
        }
        if (n > 0 && bkRig) bkRig.Hum();
    }

    /// <summary>
    /// Like tempo, but it buffs damage, and the ring, chime and hum play even when no partner is in
    /// range.
    /// </summary>
    private void PipeRequiem() {
        float pct = BkRequiem;
        for (int i = 0; i < Active.Count; i++) {
            Enemy other = Active[i];
            if (!ElyEcoPartner(other)) continue;
            Vector3 d = other.Pos - Pos; d.y = 0f;
            if (d.sqrMagnitude > 10f * 10f) continue;
            other.ElyEcoBuff(ElyEcoStat.Damage, 165, pct, 4f);
        }
        Fx.Ring(Pos, Art.Hex("ffb04a"), 10f, 22, 4f, false, 0.12f);
        Snd("chime", VesselBlowTime, 0.04f);
        if (bkRig) bkRig.Hum();
    }
}
}
