/*
 * Drives the per-kind behaviour of the Born enemies (Cinder Finch, Unmasked, Lanternbearer, plus
 * shared hooks for Seepling and Unclaimed Hand) inside the partial Enemy class. The chase methods
 * write the wanted move vector and speed multiplier through ref parameters and may start an
 * attack. Each attack arms a Telegraph whose callback deals the hit, and sets a cooldown (bnCdA or
 * bnCdB) that BornFlair counts down every frame. BornFlair updates the drawing rig and runs the
 * per-kind flair. BornWatchTick runs BornTick over every live Born enemy, which handles the spawn
 * cap, retreat, dawn and the per-kind tick. Unmasked reveal rings share the static slot arrays
 * bnMarkBy, bnMarkFill and bnMarkRing, which are claimed by UnmMarkDraw and freed by
 * UnmMarkRelease and BornMarksSweep.
 */
using UnityEngine;

namespace Jalsafen
{
public partial class Enemy : Unit
{
    /// <summary>
    /// With a maker, the finch orbits it and dives only after FinchFlair has scheduled bnDiveAt,
    /// the finch is ready, it is within 14 units and it wins a token. Without a maker, it gives up,
    /// dives at 7 units once its cooldown is spent, or else closes to a 2.5 stand-off.
    /// </summary>
    void FinchChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
        Enemy maker = BnMaker;
        if (maker) {
            desired = FinchOrbit(maker, ref spdMul);
            if (bnDiveAt >= 0f && Time.time >= bnDiveAt && BnReady && dist <= 14f) {
                // Clearing bnDiveAt before diving stops the same maker hit from triggering a
                // second dive.
                if (BeyondToken()) { bnDiveAt = -1f; FinchDive(p); return; }
                bnDiveAt = Time.time + 0.4f;                                       // retry until a token frees up
            }
            return;
        }
        // A finch with no maker gives up only when it is both beyond RmWideAfter and has not been
        // hit by the hero for over 4 seconds. It then stops and switches to Return.
        if (dist > RmWideAfter && Time.time - bnHeroHitT > 4f) { desired = Vector3.zero; spdMul = 0f; st = S.Return; return; }
        if (BnReady && bnCdA <= 0f && dist <= 7f && BeyondToken()) { FinchDive(p); return; }
        desired = Approach(to, dist, 2.5f, dt, ref spdMul);
    }
    Vector3 FinchOrbit(Enemy m, ref float spdMul) {
        // The angle turns at 1.35 rad/s, and the rank offsets are 0°, 120° and 240°. The target is
        // a point 2.6 units from the maker, and want is the flat vector from this finch to it.
        float ang = Time.time * 1.35f + bnRank * (2f * Mathf.PI / 3f);           // each finch holds its third of the ring
        Vector3 want = m.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.6f - Pos;
        want.y = 0f;
        // Speed grows with the gap: 0.42 when on the slot, 1.02 at 2 units, and the 1.1 cap is
        // reached at about 2.27 units.
        spdMul = Mathf.Clamp(0.42f + want.magnitude * 0.3f, 0.25f, 1.1f);        // a dawdling finch closes up
        return want;
    }
    /// <summary>
    /// Aims at the player's flat position, nav-clamped when SafeOn. It arms a 1.2-radius circle
    /// with a 0.6 windup scaled by WindupMul, and when that fires it applies BnHit (0.7) to each
    /// unit the circle reports. FinchSwoop moves the body over the same windup.
    /// </summary>
    void FinchDive(Player p) {
        Vector3 c = p.Pos; c.y = 0f;
        if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, NavSize.S, false);
        BeginAttack(c - Pos);
        float windup = 0.6f * ElyRule.WindupMul(this);
        // bnAct 7 keeps the attack tell until BornFlair clears it. bnDiving stays true until
        // FinchSwoop ends, which also blocks FinchFlair from scheduling another dive.
        bnAct = 7;
        bnDiving = true;
        tg = Telegraph.Circle(c, 1.2f, windup, BnCol, () => {
            Fx.Burst(c + Vector3.up * 0.3f, Art.Hex("ff8a2a"), 6, 3f, 0.07f, VesselBlowTime, 0.6f);
            Combat.Circle(c, 1.2f, Team.Enemy, u => BnHit(u, 0.7f, u.Pos - c, 2f));
            Snd("hit", 0.35f);
        }, this);
        StartCoroutine(FinchSwoop(c, windup));
        bnCdA = 2.6f;
        atkCd = windup + 0.6f;
    }
    /// <summary>
    /// Holds busy for the whole swoop, eases toward the strike point over w, then unwinds the rig's
    /// dive pose for 0.2 s before handing over to Recover.
    /// </summary>
    System.Collections.IEnumerator FinchSwoop(Vector3 c, float w) {
        busy = true;
        Vector3 from = Pos, to = c - from; to.y = 0f;
        float d = to.magnitude;
        // Stops 0.4 units short of the target. At d = 5 the factor is 1 − 0.4/5 = 0.92; at d ≤ 0.4
        // it is 0, so the finch stays put.
        Vector3 end = from + to * Mathf.Max(0f, 1f - 0.4f / Mathf.Max(0.4f, d));   // close, not on top
        if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, NavSize.S, false);
        // Stunning or death cuts the approach short; the unwind loop below still runs unless the
        // finch is dead.
        for (float e = 0f; e < w && !dead && !Stunned; ) {           // the swoop eases in: slow → fast to the strike
            e += Time.deltaTime;
            float f = Mathf.Clamp01(e / w);
            // Each frame moves from the current position toward the eased point, so World.Move can
            // block it. Since f is squared, at half the window the finch is only 25% of the way.
            bool _; transform.position = World.Move(Pos, Vector3.Lerp(from, end, f * f) - Pos, radius, out _);
            if (bnRig) bnRig.dive = f;
            yield return null;
        }
        for (float e = 0f; e < 0.2f && !dead; ) {
            e += Time.deltaTime;
            if (bnRig) bnRig.dive = 1f - e / 0.2f;
            yield return null;
        }
        if (bnRig) bnRig.dive = 0f;
        bnDiving = false;
        busy = false; bnAct = 0;
        // t is reset so Recover starts timing from the end of the swoop.
        if (!dead) { st = S.Recover; t = 0f; }
    }
    /// <summary>
    /// While retreating, the finch heads toward the maker or drifts upscreen. Otherwise it watches
    /// the maker's localHitT to schedule rank-ordered dives.
    /// </summary>
    void FinchFlair(float dt) {
        Enemy maker = BnMaker;
        if (bnGoing) {                                                // lifts to her chest, else surges upscreen
            Vector3 want = bnGoChest && maker ? maker.Pos - Pos : BnUpScreen() * 5f;
            want.y = 0f;
            if (want.sqrMagnitude > 0.0001f) {
                // The chest lift is capped at the remaining distance so it never overshoots the
                // maker; the upscreen drift is a fixed 4 units per second.
                float step = bnGoChest ? Mathf.Min(want.magnitude, 6f * dt) : 4f * dt;
                bool _; transform.position = World.Move(Pos, want.normalized * step, radius, out _);
            }
            return;
        }
        if (maker) {                                                  // the maker was just hit → dive in rank order
            float hitT = maker.localHitT;
            // A hit counts only if its time is more than 0.05 s past the last one seen, so one hit
            // schedules at most one dive round.
            if (hitT > bnMakerHitSeen + 0.05f) {
                bnMakerHitSeen = hitT;
                if (Time.time - hitT < 0.5f && bnDiveAt < 0f && !bnDiving) {
                    // Staggered by rank: rank 0 dives at once, rank 1 after 0.4 s, rank 2 after
                    // 0.8 s. FinchChase carries out the dive when the time comes.
                    bnDiveAt = Time.time + bnRank * 0.4f;
                    if (st == S.Idle || st == S.Return) Aggro();
                }
            }
        }
    }
    void FinchTick() {    // wander point re-picked on an orbit slot around the maker
        Enemy maker = BnMaker;
        if (!maker) return;
        // home follows the maker every tick, even when the finch is not idle.
        home = maker.Pos;
        if (st != S.Idle || busy || BnHeld) return;
        // Samples the orbit 0.6 s ahead of FinchOrbit's angle, so the wander target leads the
        // ring.
        float ang = (Time.time + 0.6f) * 1.35f + bnRank * (2f * Mathf.PI / 3f);
        Vector3 pt = maker.Pos + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 2.6f;
        pt.y = 0f;
        // An unwalkable or safe-zone point leaves the previous wander target in place.
        if (!World.Walkable(pt) || World.InSafeZone(pt)) return;
        wanderTarget = pt;
        wanderT = 1f;
    }

    // The camera's screen-up in world space.
    static Vector3 BnUpScreen() {
        // Falls back to world forward when there is no camera, or when its flattened forward is
        // near zero.
        Vector3 f = PixelCamera.I ? PixelCamera.I.Forward : Vector3.forward;
        f.y = 0f;
        return f.sqrMagnitude > 0.0001f ? f.normalized : Vector3.forward;
    }
    /// <summary>
    /// Always approaches to attackRange. The first call schedules a reveal 2.5 s later, and after
    /// each reveal the next one comes 6 s on. Gaze is tried before Chain Hook, and its return keeps
    /// both from starting in one frame.
    /// </summary>
    void UnmChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
        desired = Approach(to, dist, attackRange, dt, ref spdMul);
        if (bnUnmaskAt < 0f) bnUnmaskAt = Time.time + 2.5f;          // her first reveal
        // If SignatureAllowed refuses, bnUnmaskAt stays in the past and is retried on every call.
        if (Time.time >= bnUnmaskAt && st != S.Windup && ElyRule.SignatureAllowed(this)) {
            bnUnmaskAt = Time.time + 6f;
            UnmPulse();
        }
        if (!BnReady) return;
        if (bnCdA <= 0f && dist >= 2.5f && dist <= 7f + p.radius    // Sacred Gaze
            && AttackTokens.HeavyFree(this)
            && BeyondToken()) { UnmGaze(p); return; }
        if (bnCdB <= 0f && dist <= 4.4f + p.radius && BeyondToken()) UnmChain(p);   // Chain Hook
    }
    /// <summary>
    /// A 7-unit, 40° cone fixed at her position and facing when the attack starts. It holds the
    /// heavy token for the windup and, when it fires, applies BnHit 1.3 with force 4 along d, then
    /// switches to Recover. Cooldown is 7 s.
    /// </summary>
    void UnmGaze(Player p) {
        Vector3 o = Pos, d = Flat(p.Pos - o);
        BeginAttack(d);
        float w = 1f * ElyRule.WindupMul(this);
        AttackTokens.TakeHeavy(this, w);
        bnAct = 4;
        // o and d are captured here, so the cone lands where it was telegraphed even if she moves
        // during the windup.
        tg = Telegraph.Cone(o, d, 7f, 40f, w, BnCol, () => {
            Vector3 mid = o + Vector3.up * 3.4f;
            ImpactFlash.Spawn(mid + d * 0.3f, Art.Hex("ff8a2a"), 1.2f, 0.12f);
            Fx.Spray(mid, d, Art.Hex("ffb04a"), 10, 9f, 0.12f, 0.1f, 0.4f);
            Combat.Cone(o, d, 7f, 40f, Team.Enemy, u => BnHit(u, 1.3f, d, 4f));
            Snd("magic", 0.45f);
            st = S.Recover; t = 0f;
        }, this);
        bnCdA = 7f;
        atkCd = w + 0.6f;
    }
    /// <summary>
    /// A 3.2-radius circle centred 1.6 units ahead toward the player, nav-clamped when SafeOn. It
    /// pushes each unit it hits away from the centre with force 7. Cooldown is 5 s.
    /// </summary>
    void UnmChain(Player p) {
        Vector3 d = Flat(p.Pos - Pos);
        BeginAttack(d);
        Vector3 c = Pos + d * 1.6f; c.y = 0f;
        if (Nav.SafeOn) c = Nav.ClampTeleport(Pos, c, navSize, false);
        float w = 1f * ElyRule.WindupMul(this);
        bnAct = 3;
        tg = Telegraph.Circle(c, 3.2f, w, BnCol, () => {
            ImpactFlash.Spawn(c + Vector3.up * 0.6f, Art.Hex("ffb04a"), 2f, 0.14f);
            Fx.Dust(c, 14, 4f, Game.CurrentMapDust); Fx.Ring(c, Art.Hex("ff8a2a"), 3.2f, 16, 5f, true, 0.12f);
            Combat.Circle(c, 3.2f, Team.Enemy, u => BnHit(u, 1.5f, u.Pos - c, 7f));
            Snd("heavy", 0.6f); Snd("clank", 0.3f);
            st = S.Recover; t = 0f;
        }, this);
        bnCdB = 5f;
        atkCd = w + 0.7f;
    }
    void UnmPulse() {                  // the ring crests over the window; the force lands after it
        // bnPulseStart and bnPulseUntil bound the ring that UnmMarkDraw fills over 0.6 s;
        // bnForceAt makes UnmFlair call UnmForce at the end of that window.
        bnPulseStart = Time.time;
        bnPulseUntil = Time.time + 0.6f;
        bnForceAt = Time.time + 0.6f;
        Snd("magic", 0.3f);
    }
    void UnmForce() {
        // The LiveConfig "elybreak" switch turns the whole effect off.
        if (dead || puppet) return;
        if (LiveConfig.Off("elybreak")) return;                      // killswitch
        double now = ElyClock.Now();
        var act = Active;
        Vector3 p = Pos;
        for (int i = 0; i < act.Count; i++) {                         // any unturned one in range
            Enemy b = act[i];
            // Skips itself and any enemy that is dead, a puppet, an illusion, a prop, a boss, not
            // Ely, already turned, in a soul mode, or whose BnFlat2 offset from her exceeds 144.
            if (!b || b == this || b.dead || b.puppet || b.illusion || b.isProp || b.isBoss
                || !b.IsEly || !b.elyUnturned || b.soulMode != SoulMode.None
                || BnFlat2(b.Pos - p) > 144f) continue;
            // Order matters: the unturned and night flags, face, row and composition are reset
            // before the full turn is requested at the shared ElyClock time, and the forced mark
            // is applied last.
            b.elyUnturned = false; b.elyNight = false;
            b.ElySetFace(false);
            ElyKit.SetRow(b, 0);
            ElyRule.ComposeTaken(b);
            ElyTurn.Request(b, true, now);                               // full turn
            ElyRule.MarkForced(b, LiveConfig.F("ely.unmask.noBreak", 8f, 4f, RmWideAfter));
            Fx.Glow(b.Pos + Vector3.up * b.height * 0.6f, Art.Hex("ff9a34"), 5, b.radius, 1.2f, 0.08f, 0.6f);
        }
    }
    void UnmFlair() {
        if (st == S.Idle || st == S.Return) bnUnmaskAt = -1f;        // backed off → reset the reveal clock
        if (bnForceAt > 0f && Time.time >= bnForceAt) {
            // Clearing bnForceAt before the call makes the force land once per pulse.
            bnForceAt = -1f;
            UnmForce();                                               // the effect the telegraph named
        }
    }

    // The ring on the ground where she's revealing — fills over the window. Two pooled decals
    // (fill / ring).
    void UnmMarkDraw() {
        float now = Time.time;
        if (now >= bnPulseUntil) { UnmMarkRelease(); return; }
        // A slot counts as free if it is empty, its owner is dead, or its owner's bnMark points
        // elsewhere. If every slot is taken, nothing is drawn this frame and the claim is retried
        // next frame.
        if (bnMark < 0 || bnMarkBy[bnMark] != this) {            // slot lost → claim a free one
            bnMark = -1;
            for (int s = 0; s < bnMarkBy.Length; s++)
                if (!bnMarkBy[s] || bnMarkBy[s].dead || bnMarkBy[s].bnMark != s) { bnMark = s; bnMarkBy[s] = this; break; }
            if (bnMark < 0) return;
        }
        int k = bnMark;
        // Decals are rebuilt when missing or when their .t reference is gone.
        if (bnMarkFill[k] == null || !bnMarkFill[k].t) bnMarkFill[k] = ElyEvArt.Make("ely_unmask_fill");
        if (bnMarkRing[k] == null || !bnMarkRing[k].t) bnMarkRing[k] = ElyEvArt.Make("ely_unmask_ring", ring: true);
        // frac goes from 0 to 1 over the 0.6 s window. At 0.3 s the ring radius is 6 and its alpha
        // 0.375; the 0.5 floor keeps it visible at the start.
        float frac = Mathf.Clamp01((now - bnPulseStart) / 0.6f);
        ElyEvArt.Disc(bnMarkFill[k], Pos, 12f, 0.05f, bnMarkFillCol);                    // the field — behind
        ElyEvArt.Disc(bnMarkRing[k], Pos, Mathf.Max(0.5f, 12f * frac), 0.06f,            // the crest — ahead of the fill
            new Color(1f, 0.957f, 0.839f, 0.5f - 0.25f * frac));
    }
    void UnmMarkRelease() {
        // The slot index is cleared first, so a later draw claims a fresh slot.
        if (bnMark < 0) return;
        int k = bnMark;
        bnMark = -1;
        if (bnMarkBy[k] != this) return;              // the slot moved — it belongs to the new owner
        bnMarkBy[k] = null;
        ElyEvArt.Hide(bnMarkFill[k]);
        ElyEvArt.Hide(bnMarkRing[k]);
    }
    static void BornMarksSweep() {   // safety net: a mark that outlives its owner frees the slot
        for (int k = 0; k < bnMarkBy.Length; k++) {
            Enemy o = bnMarkBy[k];
            // A slot is freed when its owner is gone, dead, holds another slot, or is 0.2 s past
            // its pulse end. Hide is called only when the slot still has an owner or its fill is
            // on.
            if (!o || o.dead || o.bnMark != k || Time.time >= o.bnPulseUntil + 0.2f) {
                if (bnMarkBy[k] != null || (bnMarkFill[k] != null && bnMarkFill[k].on)) {
                    bnMarkBy[k] = null;
                    ElyEvArt.Hide(bnMarkFill[k]);
                    ElyEvArt.Hide(bnMarkRing[k]);
                }
            }
        }
    }

    /// <summary>
    /// Walks the Lanternbearer along its parade slot. Without a slot it drops the walking state.
    /// While fighting it stops walking and aggroes if idle. Otherwise it snaps or steps toward the
    /// slot and turns to face the motion.
    /// </summary>
    void BearerFlair(float dt) {    // Lanternbearer — the parade walk
        Vector3 to, fwd; float speed;
        if (!WorldEvents.ElyParadeSlot(this, out to, out fwd, out speed)) {
            if (bnWalking) { bnWalking = false; busy = false; }
            return;
        }
        WorldEvents.ElyParadeSteered(this);
        if (BnHeld) return;
        // busy without bnWalking means something else (an attack) owns the body, which counts as
        // fighting.
        bool busyNow = Time.time < bnFightUntil || st == S.Windup || (busy && !bnWalking);
        if (busyNow) {
            if (bnWalking) { bnWalking = false; busy = false; }
            if (st == S.Idle || st == S.Return) Aggro();
            return;
        }
        if (st == S.Chase || st == S.Recover || st == S.Return) st = S.Idle;   // resume from a clean state
        // bnWalking and busy are set and cleared together, so the walk's hold on busy is never
        // confused with an attack's.
        if (!bnWalking) { bnWalking = true; busy = true; }
        Vector3 dlt = to - Pos; dlt.y = 0f;
        float d = dlt.magnitude;
        // Snap to the slot only when no living hero is near.
        Player hp = Player.I;
        bool heroNear = hp && !hp.dead && BnFlat2(hp.Pos - Pos) < 900f;
        if (d > 10f && !heroNear) {
            Vector3 sn = Nav.ClampTeleport(Pos, to, navSize, false);
            sn.y = Pos.y;                                                      // the snap keeps its height
            // A snap is kept only if it lands at least 1 unit nearer the slot. For d = 15 the
            // snapped point must be within 14 units of it.
            if (BnFlat2(sn - to) < (d - 1f) * (d - 1f)) { transform.position = sn; return; }   // snap only if it lands closer
        }
        if (d < 0.05f) return;
        // The step is 1.6 × the parade speed + 0.6, at least 1.2; a parade speed of 0.5 gives 1.4.
        // Beyond 10 units it is raised to at least 1.5 × this enemy's own speed field.
        float step = Mathf.Max(speed * 1.6f + 0.6f, 1.2f);
        if (d > 10f) step = Mathf.Max(step, this.speed * 1.5f);
        // Scaling dlt by min(d, step·dt)/d moves at most step·dt and never past the slot.
        transform.position = World.Move(Pos, dlt * (Mathf.Min(d, step * dt) / d), radius, out bool __);
        // face the direction actually moved; once settled, face the parade heading
        Vector3 face = d > 0.4f ? dlt : fwd;
        if (face.sqrMagnitude > 0.01f) transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), 240f * dt);
    }
    void BearerChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
        // Once the 3 s window that BornDamage keeps open runs out, the bearer returns to Idle and
        // BearerFlair resumes the walk.
        if (Time.time >= bnFightUntil) { desired = Vector3.zero; spdMul = 0f; st = S.Idle; return; }   // window expired → walk on
        desired = Approach(to, dist, attackRange, dt, ref spdMul);
        Vector3 s2, f2; float v2;
        if (WorldEvents.ElyParadeSlot(this, out s2, out f2, out v2)) {  // don't stray too far from the parade slot
            Vector3 toSlot = s2 - Pos; toSlot.y = 0f;
            // A tether using squared lengths: beyond 6 units the bearer always steers back to the
            // slot; beyond 5 it does so only if the chase points away from it.
            if (toSlot.sqrMagnitude > 36f || (toSlot.sqrMagnitude > 25f && Vector3.Dot(desired, toSlot) < 0f)) {
                desired = toSlot;
                spdMul = Mathf.Max(spdMul, 0.8f);
            }
        }
        if (BnReady && bnCdA <= 0f && dist <= 3.5f + p.radius
            && BeyondToken()) BearerSwing(p);
    }
    void BearerSwing(Player p) {
        // A 3.5-unit, 120° cone from the start position; it applies BnHit 1 with force 4 along d,
        // then switches to Recover. Cooldown is 2.2 s.
        Vector3 o = Pos, d = Flat(p.Pos - o);
        BeginAttack(d);
        float w = 0.8f * ElyRule.WindupMul(this);
        bnAct = 5;
        tg = Telegraph.Cone(o, d, 3.5f, 120f, w, BnCol, () => {
            SlashFx.Spawn(o + Vector3.up * 1.6f, d, RmLaneWide, 120f, Art.Hex("fff4d6"), 1f, 0.18f, 1.6f, 0f);
            Combat.Cone(o, d, 3.5f, 120f, Team.Enemy, u => BnHit(u, 1f, d, 4f));
            Snd("dash", 0.4f);
            st = S.Recover; t = 0f;
        }, this);
        bnCdA = 2.2f;
        atkCd = w + 0.4f;
    }

    // ------------------------------------------------------- The Born mechanics ---------

    // Light burn multiplier for the kit.
    void BornKit() {
        // Outside light, or for other kinds, the burn stays 1; Unmasked and Seepling read their
        // own configured multipliers while bnInLight is set.
        if (puppet) return;
        float burn = 1f;
        if (bnInLight)
            burn = kind == EnemyKind.Unmasked ? LiveConfig.F("ely.unmasked.burn", 1.3f, 1f, 1.6f)
                 : kind == EnemyKind.Seepling ? LiveConfig.F("ely.seep.burn", 1.3f, 1f, 1.6f) : 1f;
        ElyRule.SetKit(this, 1f, burn);
    }

    // heroHit — reset the clock, and (Lanternbearer) keep the fight window open.
    void BornDamage(ref Hit h) {
        // bnHeroHitT feeds the unmakered finch's give-up and the dawn kill-or-leave choice; for
        // the Lanternbearer the hit also reopens the 3 s fight window.
        if (!h.source || !HeroHit(h.source)) return;     // only the hero's side counts
        bnHeroHitT = Time.time;
        if (kind == EnemyKind.Lanternbearer) bnFightUntil = Time.time + 3f;
    }

    /// <summary>
    /// Updates the rig's tells on every frame, puppets included. For non-puppets it then runs the
    /// first-frame cap check, the hold pin, the bnAct reset, the cooldown countdown and the
    /// per-kind flair.
    /// </summary>
    void BornFlair(float dt) {
        if (!bnRig) return;                              // no drawing root
        float t = Time.time;
        if (!bnWash) { bnWash = true;                    // first frame only
            // On the first frame only, glow is cleared for non-rare elite or corrupted Born
            // enemies.
            if (!rare && (elite || corrupted) && glowColor != Color.black) SetGlow(Color.black);
        }
        switch (kind) {
            case EnemyKind.Seepling:        bnRig.cling = bnCling; break;
            case EnemyKind.UnclaimedHand:   bnRig.tellA = bnAct == 1; bnRig.tellB = bnAct == 2; break;
            case EnemyKind.CinderFinch:
                // Puppet finches ease the dive pose from bnDiving, rising at 1.7/s and falling at
                // 5/s; for other finches FinchSwoop sets it.
                if (puppet) bnRig.dive = Mathf.MoveTowards(bnRig.dive, bnDiving ? 1f : 0f, dt * (bnDiving ? 1.7f : 5f));
                break;
            case EnemyKind.Unmasked:        bnRig.tellA = t < bnPulseUntil; bnRig.tellB = bnAct == 3; bnRig.tellC = bnAct == 4; UnmMarkDraw(); break;
            case EnemyKind.Lanternbearer:   bnRig.tellA = t < bnFightUntil; bnRig.tellC = bnAct == 5; break;
        }
        if (puppet) return;    // no brain runs on a puppet

        // The cap check can take the enemy back; if that leaves it dead, the rest of the frame is
        // skipped.
        if (!bnCapDone) { BornTick(); if (dead) return; }    // fresh spawns meet the cap in their first frame
        // While held, the wander target is pinned to the current position and wanderT is kept at
        // 0.5 or more.
        if (BnHeld) { wanderTarget = Pos; wanderT = Mathf.Max(wanderT, 0.5f); }
        if (st != S.Windup && !busy && bnAct != 0) bnAct = 0;
        // Cooldowns keep falling below zero; every check only tests for ≤ 0.
        bnCdA -= dt; bnCdB -= dt;
        switch (kind) {
            case EnemyKind.Seepling:
                if (!bnCling || !bnGoalOn || st == S.Windup || busy) break;   // clinging: face the goal
                Vector3 w = bnGoalC - Pos; w.y = 0f;
                if (w.sqrMagnitude > 0.01f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(w), 300f * dt);
                break;
            case EnemyKind.CinderFinch:   FinchFlair(dt); break;
            case EnemyKind.Unmasked:      UnmFlair(); break;
            case EnemyKind.Lanternbearer: BearerFlair(dt); break;
        }
    }

    internal static void BornWatchTick() {
        var act = Active;
        // Iterates backwards because BornTick can take enemies back, shrinking Active mid-loop.
        for (int i = act.Count - 1; i >= 0; i--) {
            if (i >= act.Count) continue;                     // list shrank — re-check the end
            Enemy q = act[i];
            if (!q || q.dead || q.puppet || !IsBornKindOf(q.kind)) continue;
            q.BornTick();
        }
        BornMarksSweep();
    }

    // Shared tick for every Born mechanic: the spawn cap, retreat, dawn handling, the bearer's
    // orphan exit, then the per-kind pass.
    void BornTick() {
        // The order decides priority: cap, then retreat, dawn phases, the bearer's orphan exit,
        // hold, dawn due, and finally the per-kind tick.
        if (dead || puppet) return;
        float t = Time.time;
        if (!bnCapDone) {                                                  // one-time
            bnCapDone = true;
            if (BornOverCap()) { ElyEcoTakeBack(this, false); return; }
        }
        if (bnGoing) { if (t >= bnGoEnd) BornGone(); return; }             // retreat done → despawn
        // Phase 1 kills the enemy 0.3 s before bnDawnEnd.
        if (bnDawnPhase == 1) { if (t >= bnDawnEnd - 0.3f) BornDawnKill(); return; }
        if (bnDawnPhase == 2) {
            if (t >= bnDawnEnd - 0.3f) {
                // Phase 2 is set only for Unmasked. At the end she dies if the hero hit her within
                // the configured window; otherwise she retreats.
                if (t - bnHeroHitT <= LiveConfig.F("ely.born.dawnHit", 10f, 6f, RmWideAfter))
                    BornDawnKill();
                else BornGoHome();                                        // she leaves clean
            }
            return;
        }
        // The Lanternbearer never reaches the dawn or per-kind paths. With no parade slot and no
        // hold, it is taken back once 6 s pass.
        if (kind == EnemyKind.Lanternbearer) {
            if (BnHeld) { bnOrphanSince = -1f; return; }
            Vector3 _s, _f; float _v;
            if (WorldEvents.ElyParadeSlot(this, out _s, out _f, out _v)) { bnOrphanSince = -1f; return; }   // escorted — never orphaned
            if (bnOrphanSince < 0f) { bnOrphanSince = t; return; }
            if (t - bnOrphanSince > 6f) ElyEcoTakeBack(this, true);
            return;
        }
        if (BnHeld) return;
        if (BornDawnDue()) { BornDawnBegin(false); return; }
        switch (kind) {
            case EnemyKind.Seepling:      SeepTick(); break;
            case EnemyKind.UnclaimedHand: HandTick(); break;
            case EnemyKind.CinderFinch:   FinchTick(); break;
            case EnemyKind.Unmasked: {
                bool hot = ElyRule.On && ElyLight.InPlacedLight(Pos);
                // The kit is rebuilt only when the light state flips.
                if (hot != bnInLight) { bnInLight = hot; BornKit(); }
                break;
            }
        }
    }
    static int BornLiveCap => Mathf.RoundToInt(LiveConfig.F("ely.liveCap", 165f, 150f, 180f));
    public static int ElyBornAreaCap {
        get {
            // With the default 4 and the Sign 3 multiplier at 1.5, the area cap becomes 6; the
            // result is never below 1.
            float c = LiveConfig.F("ely.spawnCap", 4f, 2f, 8f);
            if (ElyClock.Sign == 3) c *= LiveConfig.F("ely.restless.cap", 1.5f, 1f, 2f);
            return Mathf.Max(1, Mathf.RoundToInt(c));
        }
    }

    // Counting: membership gates only.
    public static bool IsElyMechanic(Enemy o) {
        // Unmasked, Lanternbearer and SleepingCoffer never count toward the area cap, nor do pack
        // members, rares, corrupted or soul-mode enemies.
        return o && !o.dead && !o.illusion && !o.isProp && !o.isBoss && o.IsEly && !o.rare
            && o.pack == null && !o.corrupted && o.soulMode == SoulMode.None   // pack members never counted
            && o.kind != EnemyKind.Unmasked && o.kind != EnemyKind.Lanternbearer
            && o.kind != EnemyKind.SleepingCoffer;
    }
    public static int ElyBornCount(Vector3 p) => BornCount(p, null);
    // me != null → only mechanics spawned before me.
    static int BornCount(Vector3 p, Enemy me) {
        int area = ElyEcoArea(p);
        int n = 0;
        var act = Active;
        bool far = area >= 7;           // outside the mapped areas: count by radius
        for (int i = 0; i < act.Count; i++) {
            Enemy q = act[i];
            if (q == me) continue;
            if (!IsElyMechanic(q)) continue;
            if (me && q.bnSerial > me.bnSerial) continue;
            if (far ? BnFlat2(q.Pos - p) > 1600f : ElyEcoArea(q.Pos) != area) continue;
            n++;
        }
        return n;
    }
    // Room at the spawn point?
    public static bool ElyBornRoom(Vector3 p) {
        // New spawns need 4 below the live cap (161 against 165), while BornOverCap removes
        // existing ones only above it. This gap keeps a fresh spawn from being taken back at once.
        if (ElyLiveAt(p) >= BornLiveCap - 4) return false;
        return BornCount(p, null) < ElyBornAreaCap;
    }
    // Live enemies on the same plane (dungeon or overworld) as p.
    public static int ElyLiveAt(Vector3 p) {
        bool dark = WorldGen.InDungeon(p);
        var act = Active;
        int n = 0;
        for (int i = 0; i < act.Count; i++) {
            Enemy q = act[i];
            if (q && !q.dead && !q.isProp && WorldGen.InDungeon(q.Pos) == dark) n++;   // dead and props are not counted
        }
        return n;
    }

    bool BornOverCap() {
        if (!IsBornMechOf(kind)) return false;
        if (ElyLiveAt(Pos) > BornLiveCap) return true;
        // With an area cap of 4, an enemy stays if three earlier mechanics share its area and is
        // taken back if four do.
        return BornCount(Pos, this) >= ElyBornAreaCap;
    }

    // Dawn horizon: rule off, noon squad over, true dawn, or outside the turn window.
    bool BornDawnDue() {
        // For a noon squad, dawn is due when the noon state ends, or once its fraction has reached
        // full and then dropped. Otherwise it is due at dawn, or more than 90 before the turn
        // time.
        if (!ElyRule.On) return true;
        if (bnNoon) {
            if (!WorldEvents.ElyNoonState(out _, out _, out _, out float fr))
                return true;
            if (fr >= 0.999f) bnNoonFull = true;
            return bnNoonFull && fr < 0.999f;
        }
        Vector3 home = ElyTurn.HomeOf(this);
        double now = ElyClock.Now();
        if (now >= ElyClock.DawnAt(home, netId, now)) return true;
        return now < ElyClock.TurnAt(home, netId, now) - 90d;
    }

    void BornDawnBegin(bool forced) {
        // Only one dawn sequence runs at a time; a retreat or death blocks it.
        if (bnDawnPhase != 0 || bnGoing || dead) return;                   // an active dawn strike holds
        float dawnT = LiveConfig.F("ely.dawn.t", 3f, 2f, 4f);
        float timeEnd = Time.time;
        if (forced || bnNoon) {
            if (ElyRule.On) { ElyTurn.Dawnstrike(this); timeEnd = Time.time + dawnT; }
        } else if (ElyRule.On) {                                           // true dawn: end with the shared strike
            // True dawn lines up with the shared strike. With dawnT 3 and dawn 1.2 s ago, the end
            // is 1.8 s from now; outside that range the end is now.
            double sinceDawn = ElyClock.Now() - ElyClock.DawnAt(ElyTurn.HomeOf(this), netId);
            if (sinceDawn >= 0d && sinceDawn < dawnT) timeEnd = Time.time + (float)(dawnT - sinceDawn);
        }
        // Seeplings and Unclaimed Hands use the shorter hero-hit window; the window decides
        // between a dawn kill (phase 1) and a quiet retreat.
        float hitWindow = kind is EnemyKind.Seepling or EnemyKind.UnclaimedHand
            ? LiveConfig.F("ely.born.dawnHitShort", 8f, 4f, RmWideAfter)
            : LiveConfig.F("ely.born.dawnHit", 10f, 6f, RmWideAfter);
        bool heroNow = Time.time - bnHeroHitT <= hitWindow;
        if (kind == EnemyKind.Unmasked) {
            bnDawnPhase = 2; bnDawnEnd = timeEnd;
            return;
        }
        if (heroNow) { bnDawnPhase = 1; bnDawnEnd = timeEnd; return; }
        BornGoHome();
    }
    void BornGoHome() {    // short retreat, despawn without a death drop
        // A finch with a maker lifts to her chest over 0.9 s, otherwise it drifts for 1.2 s.
        // Unmasked takes 0.7 s and others 0.6 s; BornTick calls BornGone at bnGoEnd.
        if (bnGoing || dead) return;
        bnGoing = true;
        bnGoChest = kind == EnemyKind.CinderFinch && BnMaker;              // finch: lift to her chest
        float dur = kind == EnemyKind.CinderFinch ? (bnGoChest ? 0.9f : 1.2f) : kind == EnemyKind.Unmasked ? 0.7f : 0.6f;
        bnGoEnd = Time.time + dur;
        // The telegraph is destroyed so its callback cannot deal a hit during the retreat.
        if (tg) { Destroy(tg.gameObject); tg = null; }
        StopAllCoroutines();   // a windup ending after despawn would strike a corpse
        bnDiving = false; bnAct = 0;
        if (bnRig) { bnRig.dive = 0f; bnRig.Go(bnGoChest, dur); }
        busy = true; st = S.Idle;                                          // stops AI
        // Clearing knockVel keeps leftover knockback from moving the enemy while it retreats.
        knockVel = Vector3.zero;
        switch (kind) {
            case EnemyKind.Seepling:      Snd("squelch", 0.25f); break;
            case EnemyKind.UnclaimedHand: Snd("block", 0.3f);    break;
            case EnemyKind.Unmasked:      Snd("thud", 0.35f);    break;
            case EnemyKind.CinderFinch:   break;
        }
    }
}
}
