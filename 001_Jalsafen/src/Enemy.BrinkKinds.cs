/*
 * Drives the chase-and-attack behaviour behind the Pipe, Rue, Masq and Howdah chase methods. Each
 * chase method first sets the desired move vector and speed multiplier, then, once BkReady holds,
 * starts at most one attack per call, chosen by cooldowns (bkCdA to bkCdD), distance bands,
 * heavy-token and line-of-sight checks, with one set of attacks by day and another by night. Most
 * attacks face the target via BeginAttack, scale a base windup by ElyRule.WindupMul and keep the
 * pending Telegraph in tg. That Telegraph's completion callback applies the hit through Combat and
 * BkHit and moves st to Recover. Because tg holds the pending strike, PipeSilence and RueTopple
 * can cancel it by destroying that object. Roll, spin and waltz coroutines hold busy for their
 * duration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
// ---------------------------------------------------------------------------
// Enemy — wind up a telegraph, then strike. Predictable on purpose.
// ---------------------------------------------------------------------------
public partial class Enemy : Unit {
  // silenced for 4s: cancel the pending telegraph and any windup
  void PipeSilence() {
    bkSilenceUntil = Time.time + 4f;
    // Destroying the telegraph before it completes means its callback never runs, so the strike
    // never lands; nulling tg stops the field from pointing at a destroyed object.
    if (tg) { Destroy(tg.gameObject); tg = null; }
    // Only a live windup is cut short; an attack already in Recover keeps its state, and t
    // restarts the recover timer.
    if (st == S.Windup) { st = S.Recover; t = 0f; }
    Fx.Dust(Pos - transform.forward * (radius + 0.3f) + Vector3.up * 1f, 12, 2f, new Color(0.62f, 0.6f, 0.66f, 0.8f));
    Snd("block", 0.45f, .08f);
  }
  // day: chord at range; night: low note up close, else barrage
  void PipeChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
    // Movement is set before any readiness check, so the unit keeps walking to its post even while
    // it cannot attack.
    desired = PipePost(p, to, dist, dt, ref spdMul);
    if (!BkReady) return;
    if (!BkNight) {
      // By day the chord is the only attack: cooldown A, within 14.5u and a clear line to the
      // player.
      if (bkCdA <= 0f && dist <= 14.5f && Nav.LineOpen(Pos, p.Pos, navSize, true, true) && BeyondToken()) PipeChord(p);
      return;
    }
    // At night the low note has first priority and returns, so a barrage cannot also start on the
    // same call.
    if (bkCdB <= 0f && dist <= 4.5f + p.radius && AttackTokens.HeavyFree(this) && BeyondToken()) { PipeLowNote(); return; }
    // The barrage shares cooldown A with the day chord and, unlike it, also needs the signature
    // rule and a free heavy token.
    if (bkCdA <= 0f && dist <= 15f && ElyRule.SignatureAllowed(this) && AttackTokens.HeavyFree(this)
        && Nav.LineOpen(Pos, p.Pos, navSize, true, true) && BeyondToken()) PipeBarrage(p);
  }
  // Hold a post 13u from the player on the side of the nearest awake Masquer; kite without one
  Vector3 PipePost(Player p, Vector3 to, float dist, float dt, ref float spdMul) {
    // The lead is the nearest awake Masquer within 14u, looked up through a cached query.
    Enemy lead = ElyEcoNearestCached(EnemyKind.Masquer, 14f, ElyEcoNeed.Awake);
    if (!lead) return Kite(to, dist, RmWideAfter, 14f, dt, ref spdMul);
    // d2 points from the player toward the lead, so the post lies on the lead's side of the
    // player, scaled by 13.
    Vector3 d2 = Flat(lead.Pos - p.Pos); // lead -> player
    Vector3 post = p.Pos + d2 * 13f;
    post.y = 0f;
    // With nav safety on, the post is clamped along the path from the lead, keeping it out of
    // geometry.
    if (Nav.SafeOn) post = Nav.ClampTeleport(lead.Pos, post, navSize, false);
    Vector3 d = post - Pos; d.y = 0f;
    spdMul = 1f;
    // Within 0.8u of the post the unit stops outright instead of jittering around it.
    if (d.sqrMagnitude < 0.8f * 0.8f) { spdMul = 0f; return Vector3.zero; }
    return d;
  }
  // chord — ring on the player's lead position
  void PipeChord(Player p) {
    // The ring leads the player by a quarter second of velocity: a player at (10,0,0) moving 4u/s
    // along x gives a slot at (11,0,0).
    Vector3 slot = p.Pos + p.vel * 0.25f; slot.y = 0f;
    BeginAttack(slot - Pos);
    float w = 0.9f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 1;
    // slot is captured now, so the ring lands where it was predicted even if the player dodges
    // during the windup.
    tg = Telegraph.Circle(slot, 2.6f, w, BkCol, () => {
      ImpactFlash.Spawn(slot + Vector3.up * 0.5f, Art.Hex("fff4d6"), TallyWalk, .1f, false);
      Fx.Glow(slot + Vector3.up * 0.4f, Art.Hex("fff4d6"), 8, 0.6f, TallyWalk, 0.08f, 0.5f);
      // Knockback pushes each target outward from the ring's centre.
      Combat.Circle(slot, 2.6f, Team.Enemy, (Unit u) => BkHit(u, 0.9f, u.Pos - slot, 3f));
      Snd("chime", 0.4f, 0.08f);
      st = S.Recover; t = 0f;
    });
    // With a windup multiplier of 1, w is 0.9 and atkCd is 1.3s.
    bkCdA = 3.5f; atkCd = w + 0.4f;
  }
  // Flow Barrage: five fire points on a perpendicular line through the player
  void PipeBarrage(Player p) {
    Vector3 c = p.Pos; c.y = 0f;
    Vector3 d = Flat(c - Pos); // along bearing to player
    // side is the horizontal perpendicular to the bearing, so the circles form a line across the
    // player's approach.
    Vector3 side = Vector3.Cross(Vector3.up, d);
    BeginAttack(d);
    float w = 1.1f * ElyRule.WindupMul(this);
    AttackTokens.TakeHeavy(this, w);
    if (bkRig) bkRig.act = 2;
    Telegraph lead = null;
    bool landed = false;
    for (int i = 0; i < 5; i++) {
      // Offsets run -5, -2.5, 0, 2.5 and 5 units along side for i from 0 to 4.
      Vector3 v = c + side * (2.5f * (i - 2));
      v.y = 0f;
      if (i != 2 && !World.Walkable(v)) continue; // keep the Player-centered point always
      // lead ends up as the last circle created, and tg holds only that one.
      lead = Telegraph.Circle(v, 2f, w, BkCol, () => {
        // A circle lands only while the windup is live or once another circle of this barrage has landed.
        if (st != S.Windup && !landed) return;
        // landed is one local captured by every circle's callback, so once any circle lands the
        // rest still land after st has left Windup.
        landed = true;
        ImpactFlash.Spawn(v + Vector3.up * 0.5f, Art.Hex("ffb04a"), 1f, .1f, false);
        Fx.Glow(v + Vector3.up * 0.4f, Art.Hex("ffb04a"), 4, 0.5f, TallyWalk, 0.07f, 0.5f);
        Combat.Circle(v, 2f, Team.Enemy, (Unit u) => BkHit(u, 1f, u.Pos - v, 2f));
        // The first circle to land ends the windup; later ones skip this step.
        if (st == S.Windup) { st = S.Recover; t = 0f; }
      });
    }
    tg = lead;
    Snd("chime", 0.5f, 0.02f);
    // Cooldown A of 7s covers both this barrage and the day chord.
    bkCdA = 7f; atkCd = w + 0.5f;
  }
  // LOW NOTE: 4u knockback ring around self; takes the heavy token
  void PipeLowNote() {
    // The ring is centred on the unit, so BeginAttack keeps the current facing.
    BeginAttack(transform.forward);
    Vector3 o = Pos; o.y = 0f;
    float w = TallyWalk * ElyRule.WindupMul(this);
    // The heavy token is held for the windup length, which blocks the barrage's HeavyFree check
    // meanwhile.
    AttackTokens.TakeHeavy(this, w);
    if (bkRig) bkRig.act = 3;
    tg = Telegraph.Circle(o, 4f, w, BkCol, () => {
      RingWave.Spawn(o + Vector3.up * 0.1f, Art.Hex("ffb04a"), 4f, 0.4f, 0.3f, 0.4f);
      Fx.Dust(o, 14, 4f, Game.CurrentMapDust);
      // Knockback strength 4 pushes targets outward from the unit's own position.
      Combat.Circle(o, 4f, Team.Enemy, (Unit u) => BkHit(u, 1.3f, u.Pos - o, 4f));
      Snd("heavy", EmergeDur, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdB = 6f; atkCd = w + 0.5f;
  }
  // day: ram or toss; night: curving heading, glare up close, roll or spin at range
  void RueChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
    // By day the Rue approaches normally; the curving heading is a night-only behaviour.
    if (!BkNight) {
      desired = Approach(to, dist, attackRange, dt, ref spdMul);
      if (!BkReady) return;
      // The ram has priority between 3.5u and 9u; closer than 3.5u only the toss can fire.
      if (bkCdA <= 0f && dist >= 3.5f && dist <= 9f && BeyondToken()) { RueRam(p); return; }
      if (bkCdB <= 0f && dist <= 9f && BeyondToken()) RueToss(p);
      return;
    }
    // B: heading slews at most 140deg/s;
    // inside 4.5u the player stays the desired point
    if (dist < 4.5f) { desired = Approach(to, dist, attackRange, dt, ref spdMul); spdMul *= 0.55f; bkHeadingAt = -99f; }
    else desired = RueHeading(to, dt, ref spdMul);
    if (!BkReady) return;
    // The glare uses cooldown B and returns, so it wins over a roll or spin in the same call.
    if (bkCdB <= 0f && dist <= 6.3f && AttackTokens.HeavyFree(this) && BeyondToken()) { RueGlare(p); return; }
    // No token check here: RueRollOrSpin does its own, and it also decides whether to spin
    // instead.
    if (bkCdA <= 0f && dist >= 4f && dist <= 17f) RueRollOrSpin(p, false);
  }
  Vector3 RueHeading(Vector3 to, float dt, ref float spdMul) {
    // If to is near zero, the current facing is kept as the target direction.
    Vector3 want = to.sqrMagnitude > 1e-4f ? to.normalized : Flat(transform.forward);
    // A gap of over 0.5s since the last update means the heading is stale, so it restarts from
    // where the body now faces.
    if (Time.time - bkHeadingAt > 0.5f) bkHeading = Flat(transform.forward); // reseed after a dash
    bkHeadingAt = Time.time;
    // The turn is capped at 140 degrees per second; at 60 frames per second that is about 2.33
    // degrees a frame.
    bkHeading = Vector3.RotateTowards(bkHeading, want, 140f * Mathf.Deg2Rad * dt, 0f);
    bkHeading.y = 0f;
    if (bkHeading.sqrMagnitude < 1e-4f) bkHeading = want;
    bkHeading.Normalize();
    float a = Vector3.Dot(bkHeading, want); // slow through the mid-curve
    // Speed follows alignment: a dot of 1 gives full speed, a dot of 0 gives 0.33 + 0.67 × 0.091 ≈
    // 0.39, and a dot of -0.1 or less gives 0.33.
    spdMul = Mathf.Lerp(0.33f, 1f, Mathf.Clamp01((a + 0.1f) / 1.1f));
    return bkHeading;
  }
  // roll along the open lane; with under 6u of lane or no line of sight, spin up instead
  bool RueRollOrSpin(Player p, bool qa) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    // The lane is capped at 16u and, with nav safety on, shortened to the open length ahead.
    float len = Nav.SafeOn ? Mathf.Min(16f, Nav.OpenLength(o, d, 16f, navSize)) : 16f;
    if (len < 6f || !Nav.LineOpen(o, p.Pos, navSize, false, true)) {
      // A spin needs the spin cooldown over and no stored spin; otherwise cooldown A retries in
      // 1s.
      if (qa || (bkSpinCd <= 0f && !bkSpunUp)) { StartCoroutine(RueSpinUp()); return true; } // qa = forced (test code)
      bkCdA = 1f; return false;
    }
    // A busy heavy token retries after 0.5s rather than waiting out the full cooldown.
    if (!qa && !AttackTokens.HeavyFree(this)) { bkCdA = 0.5f; return false; }
    if (!qa && !BeyondToken()) return false;
    RueRoll(o, d, len);
    return true;
  }
  void RueRoll(Vector3 o, Vector3 d, float len) {
    BeginAttack(d);
    float w = 1f * ElyRule.WindupMul(this);
    AttackTokens.TakeHeavy(this, w);
    // A stored spin multiplies the roll's 1.4 damage by BkSpinBonus.
    float mul = 1.4f * ((bkSpunUp) ? BkSpinBonus : 1f);
    bkSpunUp = false; // the spun-up tyre is spent the moment the roll starts
    if (bkRig) bkRig.act = 2;
    // The lane is hit when the telegraph completes, and only then does the body start rolling
    // along it.
    tg = Telegraph.Rect(o, d, len, 2f, w, BkCol, () => {
      Combat.Rect(o, d, len, 2f, Team.Enemy, (Unit u) => BkHit(u, mul, d, 5f));
      Fx.Fire(o + d * 0.5f, 3, 0.6f, 0.6f, 0.12f);
      Snd("dash", EmergeDur, 0.08f);
      if (!dead) StartCoroutine(RueRollRun(o, d, len));
    });
    bkCdA = 6.5f; atkCd = w + 0.9f;
  }
  IEnumerator RueRollRun(Vector3 o, Vector3 d, float len) {
    busy = true;
    // The body stops one radius short of the lane end: a 16u lane with radius 1 gives a reach of
    // 15.
    float reach = Mathf.Max(0f, len - radius);
    Vector3 from = Pos;
    Vector3 end = o + d * reach; end.y = 0f;
    if (Nav.SafeOn) end = Nav.ClampTeleport(from, end, navSize, false);
    // body lunge along the committed line, at least 0.2s
    float dur = Mathf.Max(0.2f, (end - from).magnitude / 24f);
    float e = 0f;
    while (e < dur && !dead && !Stunned) {
      e += Time.deltaTime;
      Vector3 want = Vector3.Lerp(from, end, Mathf.Clamp01(e / dur));
      bool hit; transform.position = World.Move(Pos, want - Pos, radius, out hit);
      // Any collision reported by World.Move ends the lunge where it stands.
      if (hit) break;
      yield return null;
    }
    // Progress is measured along the lane from its origin, so a blocked roll lays shorter tracks.
    float reached = Vector3.Dot(Pos - o, d); // only ground actually travelled
    // Tracks appear only after more than 1.5u of travel, and their length is capped at 16u.
    if (!dead && reached > 1.5f) BrinkTracks.Lay(this, o, d, Mathf.Min(16f, reached + radius), 2f, 4f, true);
    BkEnd();
  }
  // Spin Up: motionless 2.0s, cut short by death, stun or Dawnreap
  IEnumerator RueSpinUp() {
    busy = true; // seals motion + telegraph swings for the window
    // bkSpinUntil marks the spin window; RueTopple clears it early.
    bkSpinCd = 7f; bkSpinUntil = Time.time + 2f;
    if (bkRig) bkRig.act = 0; // breach stance while spinning
    Snd("dash", 0.3f, 0.2f);
    float e = 0f;
    while (e < 2f && !dead && !Stunned && !elyDawnstruck) { e += Time.deltaTime; yield return null; }
    bkSpinUntil = 0f;
    // A spin counts once 1.95s have passed, so an interruption in the last 0.05s still grants the
    // bonus.
    if (!dead && e >= 1.95f) {
      bkSpunUp = true;
      Fx.Glow(Pos + Vector3.up * TallyWalk, Art.Hex("ffd27a"), 5, 0.8f, 0.8f, 0.07f, 0.5f);
    }
    // Clearing cooldown A lets the roll be tried on the very next chase call.
    busy = false; bkCdA = 0f;
    if (!dead) { st = S.Chase; t = 0f; }
  }
  // glare — 6u cone knockback
  void RueGlare(Player p) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    BeginAttack(d);
    float w = 0.8f * ElyRule.WindupMul(this);
    AttackTokens.TakeHeavy(this, w);
    if (bkRig) bkRig.act = 3;
    tg = Telegraph.Cone(o, d, 6f, 50f, w, BkCol, () => {
      Fx.Glow(o + d * 3f + Vector3.up * TallyWalk, Art.Hex("ffd27a"), 6, TallyWalk, 0.3f, 0.08f, 0.4f);
      // The 50 is passed as the cone's angle and matches the telegraph's.
      Combat.Cone(o, d, 6f, 50f, Team.Enemy, (Unit u) => BkHit(u, 1f, d, 2f));
      Snd("magic", 0.4f, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdB = 4.5f; atkCd = w + 0.4f;
  }
  void RueRam(Player p) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    float len = 8f;
    // With nav safety on, the ram is shortened to the open lane; under 3u it is abandoned with a
    // 1.5s retry.
    if (Nav.SafeOn) len = Mathf.Min(len, Nav.OpenLength(o, d, len, navSize));
    if (len < 3f) { bkCdA = 1.5f; return; }
    BeginAttack(d);
    float w = 1f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 1; // coiling-stop pose through the take-up
    // The unit slides backward, opposite the ram direction, during the windup, using a duration no
    // longer than 0.45s or half the windup.
    StartCoroutine(BkSlide(-d, 0.5f, Mathf.Min(0.45f, w * 0.5f)));
    tg = Telegraph.Rect(o, d, len, 2.2f, w, BkCol, () => {
      Combat.Rect(o, d, len, 2.2f, Team.Enemy, (Unit u) => BkHit(u, 1.1f, d, 6f));
      // The dash runs len minus radius plus 0.5: an 8u lane with radius 1 dashes 7.5u after the
      // hit is applied.
      if (!dead) StartCoroutine(BkDash(d, Mathf.Max(0f, len - radius + 0.5f), 0.4f));
      Fx.Dust(Pos, 8, 2.5f, Game.CurrentMapDust);
      Snd("dash", 0.45f, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdA = 6f; atkCd = w + 0.6f;
  }
  // toss — ring on the player's lead position
  void RueToss(Player p) {
    // The toss aims ahead of the player by VesselLungeTime seconds of velocity, captured at cast
    // time.
    Vector3 c = p.Pos + p.vel * VesselLungeTime; c.y = 0f;
    BeginAttack(c - Pos);
    float w = 0.8f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 4; // flourish pose
    tg = Telegraph.Circle(c, 2f, w, BkCol, () => {
      ElyTurnFx.Petals(c, TallyWalk, 8);
      Combat.Circle(c, 2f, Team.Enemy, (Unit u) => BkHit(u, 0.7f, u.Pos - c, 2f));
      Snd("hit", VesselBlowTime, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdB = 4f; atkCd = w + 0.4f;
  }
  // a pop flattens a driving Ruewheel: stun, cancel the telegraph and windup
  void RueTopple(float secs) {
    // Toppling applies only to a live, non-puppet Ruewheel that is not already inside a topple
    // window or busy with a turn.
    if (kind != EnemyKind.Ruewheel || dead || puppet || Time.time < bkToppleUntil || ElyTurn.Busy(this)) return;
    bkToppleUntil = Time.time + secs;
    // Max keeps a longer existing stun, and clearing bkSpinUntil ends any spin window.
    stunT = Mathf.Max(stunT, secs); bkSpinUntil = 0f;
    if (tg) { Destroy(tg.gameObject); tg = null; }
    if (st == S.Windup) { st = S.Recover; t = 0f; }
    BrinkKit();
    Fx.Dust(Pos, 12, 3f, Game.CurrentMapDust); Snd("thud", 0.5f, 0.08f);
  }
  // welcome — by day, every 10s: +0.10 move for 4s on eco partners within 8u
  void MasqTick(bool night) {
    float now = Time.time;
    // The welcome is day-only and is skipped while dawnstruck, during a turn, or before its 10s
    // timer elapses.
    if (night || elyDawnstruck || ElyTurn.Busy(this) || now < bkWelcomeAt) return;
    if (!(st == S.Chase || st == S.Windup || st == S.Recover)) return;
    // The timer is reset before the scan, so a welcome with no partners in range still waits
    // another 10s.
    bkWelcomeAt = now + 10f;
    int n = 0;
    for (int i = 0; i < Active.Count; i++) {
      Enemy a = Active[i];
      if (!ElyEcoPartner(a)) continue;
      Vector3 dd = a.Pos - Pos; dd.y = 0f;
      // Partners beyond 8u on the ground plane are skipped, using a squared-distance compare.
      if (dd.sqrMagnitude > 8f * 8f) continue;
      a.ElyEcoBuff(ElyEcoStat.Move, 167, 0.10f, 4f); n++;
    }
    // The flourish and petals play even when no partner was buffed.
    if (bkRig) bkRig.Flourish();
    ElyTurnFx.Petals(Pos, 1.1f, 6);
  }
  // day: flick or sweep; night: waltz, flash or lash
  void MasqChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
    desired = Approach(to, dist, attackRange, dt, ref spdMul);
    if (!BkReady) return;
    if (!BkNight) {
      // By day the flick (3u to 7u, cooldown B) takes priority over the sweep (close range,
      // cooldown A).
      if (bkCdB <= 0f && dist >= 3f && dist <= 7f && BeyondToken()) { MasqFlick(p); return; }
      if (bkCdA <= 0f && dist <= 3.5f + p.radius && BeyondToken()) MasqSweep(p);
      return;
    }
    // Night priority runs waltz, then flash, then lash, each on its own cooldown C, B and A.
    if (bkCdC <= 0f && dist >= 2.2f && dist <= 5.5f && ElyRule.SignatureAllowed(this) && BeyondToken()) { MasqWaltz(p); return; }
    if (bkCdB <= 0f && dist <= 3f + p.radius && BeyondToken()) { MasqFlash(); return; }
    if (bkCdA <= 0f && dist <= 4f + p.radius && BeyondToken()) MasqLash(p);
  }
  // sweep: a short wide cone
  void MasqSweep(Player p) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    BeginAttack(d);
    float w = 0.6f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 1; // cursor-flick read beat
    // The sweep is a 3.5u cone spanning 120 degrees.
    tg = Telegraph.Cone(o, d, 3.5f, 120f, w, BkCol, () => {
      SlashFx.Spawn(o + Vector3.up * 1.3f, d, 3.2f, 120f, Art.Hex("f2ead8"), 1f, .14f, 1.3f, 0f);
      Combat.Cone(o, d, 3.5f, 120f, Team.Enemy, (Unit u) => BkHit(u, 0.9f, d, 2f));
      Snd("dash", 0.4f, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdA = 3f; atkCd = w + 0.3f;
  }
  // flick — straight line strike up to 7u
  void MasqFlick(Player p) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    float len = 7f;
    // The strike length stays between 1.5u and 7u.
    if (Nav.SafeOn) len = Mathf.Max(1.5f, Mathf.Min(len, Nav.OpenLength(o, d, len, NavSize.S))); // never through geometry
    BeginAttack(d);
    float w = 0.5f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 2; // cursor-flick
    // A narrow 0.8u-wide lane marks the flick.
    tg = Telegraph.Rect(o, d, len, 0.8f, w, BkCol, () => {
      Fx.Glow(o + d * (len * 0.5f) + Vector3.up * TallyWalk, Art.Hex("fff4d6"), 4, len * 0.4f, VesselLungeTime, 0.06f, 0.3f);
      Combat.Rect(o, d, len, 0.8f, Team.Enemy, (Unit u) => BkHit(u, 0.8f, d, 2f));
      Snd("dash", VesselBlowTime, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdB = 4.5f; atkCd = w + 0.3f;
  }
  // lash — wide 4u cone
  void MasqLash(Player p) {
    Vector3 o = Pos; Vector3 d = Flat(p.Pos - o);
    BeginAttack(d);
    float w = 0.6f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 4; // brace-and-pop read beat
    // The lash's cone is wider than the sweep's: 140 degrees out to 4u.
    tg = Telegraph.Cone(o, d, 4f, 140f, w, BkCol, () => {
      SlashFx.Spawn(o + Vector3.up * 1.3f, d, 3.6f, 140f, Art.Hex("ffb04a"), 1f, .16f, 1.3f, 0f);
      Combat.Cone(o, d, 4f, 140f, Team.Enemy, (Unit u) => BkHit(u, 1.1f, d, 2f, 0f, 0f, 2f));
      Snd("dash", 0.45f, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdA = 3f; atkCd = w + 0.35f;
  }
  // flash — ring around self with knockback and taunt
  void MasqFlash() {
    BeginAttack(transform.forward);
    Vector3 o = Pos; o.y = 0f;
    float w = 0.7f * ElyRule.WindupMul(this);
    if (bkRig) bkRig.act = 3;
    // The status sent over the network uses the same 0.3 and 1.5 values that the hit passes to
    // BkHit.
    Net.ElyMirrorStatus(this, 1, 0.3f, 1.5f);
    tg = Telegraph.Circle(o, 3f, w, BkCol, () => {
      ImpactFlash.Spawn(o + Vector3.up * 1.8f, Art.Hex("fff4d6"), 1.1f, .1f, false);
      Fx.Ring(o, Art.Hex("ffd27a"), 3f, 16, 4f, false, 0.1f);
      Combat.Circle(o, 3f, Team.Enemy, (Unit u) => BkHit(u, 0.9f, u.Pos - o, 2f, 0.3f, 1.5f, 0f)); // knockback + taunt
      // A successful flash also taunts for 1s from now if the unit is still alive.
      if (!dead) { bkTauntUntil = Time.time + 1f; BrinkKit(); }
      Snd("magic", 0.4f, 0.08f);
      st = S.Recover; t = 0f;
    });
    bkCdB = 7f; atkCd = w + 0.5f;
  }
  // waltz — three dashes around a triangle centred on the player
  void MasqWaltz(Player p) {
    Vector3 kp = p.Pos; kp.y = 0f;
    Vector3 fwd = Flat(Pos - kp);
    // v0 lies 3.5u from the player on the unit's side; v1 is that offset turned 120 degrees, and
    // v2 is turned by GoblinLinger degrees.
    Vector3 v0 = kp + fwd * 3.5f;
    Vector3 v1 = kp + Quaternion.Euler(0f, 120f, 0f) * fwd * 3.5f;
    Vector3 v2 = kp + Quaternion.Euler(0f, GoblinLinger, 0f) * fwd * 3.5f;
    if (!MasqVertex(kp, ref v0) || !MasqVertex(kp, ref v1) || !MasqVertex(kp, ref v2)) { MasqLash(p); return; } // alley: cone fallback, no token
    BeginAttack(v1 - v0);
    if (bkRig) bkRig.act = 5;
    // Cooldown C is spent even though the dashes come later; with w = 1, atkCd is 1.05 + 0.5 =
    // 1.55s.
    bkCdC = 8f;
    float w = ElyRule.WindupMul(this);
    atkCd = (0.45f + 0.3f * 2f) * w + 0.5f;
    StartCoroutine(MasqWaltzRun(v0, v1, v2, w));
  }
  bool MasqVertex(Vector3 center, ref Vector3 v) {
    if (!Nav.SafeOn) return World.Walkable(v);
    // If clamping moves the vertex more than 1u, it is treated as blocked and the waltz falls back
    // to the lash.
    Vector3 s = Nav.ClampTeleport(center, v, navSize, false); // beyond ~1u lateral reads as geometry
    Vector3 lat = s - v; lat.y = 0f;
    if (lat.sqrMagnitude > 1f) return false;
    // The accepted vertex is the clamped point flattened to the ground.
    v = s; v.y = 0f;
    return World.Walkable(v);
  }
  IEnumerator MasqWaltzRun(Vector3 v0, Vector3 v1, Vector3 v2, float wm) {
    busy = true;
    // The timeline with wm = 1 is t0 = 0.45, t1 = 0.75 and t2 = 1.05 seconds.
    float t0 = 0.45f * wm, t1 = t0 + 0.3f * wm, t2 = t1 + 0.3f * wm;
    // All three edges are telegraphed at once with staggered windups, so they land in order; only
    // the last goes into tg and ends the windup.
    MasqEdge(v0, v1, t0, false);
    MasqEdge(v1, v2, t1, false);
    tg = MasqEdge(v2, v0, t2, true);
    Vector3 from = Pos;
    float e = 0f;
    while (!dead && e < t2) {
      e += Time.deltaTime;
      if (Stunned) break;
      Vector3 want;
      // The body walks to v0, then spends the last 0.15s before each edge lands dashing along it
      // and waits at the next vertex in between; the 0.05s floor avoids dividing by zero or a
      // negative span.
      if (e < t0 - 0.15f) want = Vector3.Lerp(from, v0, Mathf.Clamp01(e / Mathf.Max(0.05f, t0 - 0.15f)));
      else if (e < t0) want = Vector3.Lerp(v0, v1, (e - (t0 - 0.15f)) / 0.15f);
      else if (e < t1 - 0.15f) want = v1;
      else if (e < t1) want = Vector3.Lerp(v1, v2, (e - (t1 - 0.15f)) / 0.15f);
      else if (e < t2 - 0.15f) want = v2;
      else want = Vector3.Lerp(v2, v0, (e - (t2 - 0.15f)) / 0.15f);
      Vector3 dd = want - Pos; dd.y = 0f;
      if (dd.sqrMagnitude > 1e-4f) {
        // Facing follows the step taken; a collision only stops that frame's step, not the
        // routine.
        bool hit; transform.position = World.Move(Pos, dd, radius, out hit);
        transform.rotation = Quaternion.LookRotation(dd.normalized);
      }
      yield return null;
    }
    BkEnd();
  }
  Telegraph MasqEdge(Vector3 a, Vector3 b, float w, bool last) {
    Vector3 d = b - a; d.y = 0f;
    // The 0.5u floor avoids dividing by zero when two vertices coincide.
    float len = Mathf.Max(0.5f, d.magnitude); d /= len;
    return Telegraph.Rect(a, d, len, 1f, w, BkCol, () => {
      SlashFx.Spawn(a + d * (len * 0.5f) + Vector3.up * TallyWalk, d, len * 0.5f, RmSeen, Art.Hex("ffb04a"), 1f, .12f, TallyWalk, 0f);
      Combat.Rect(a, d, len, 1f, Team.Enemy, (Unit u) => BkHit(u, 1f, d, 2f));
      Snd("dash", VesselBlowTime, 0.15f);
      // Only the final edge moves the state out of Windup.
      if (last && st == S.Windup) { st = S.Recover; t = 0f; }
    });
  }
  // Howdah: menacing movement, cozy attacks
  void HowdahChase(Player p, Vector3 to, float dist, float dt, ref Vector3 desired, ref float spdMul) {
    desired = Approach(to, dist, attackRange, dt, ref spdMul);
    // Movement drops to 40% during the reload beat, while attacks are still checked below.
    if (Time.time < bkReloadUntil) spdMul *= 0.4f; // reload beat between attacks
    if (!BkNight) { } 
    if (!BkReady) return;
    // Day priority runs stomp, then trumpet, then tusk.
    if (!BkNight) { // dusk: stomp / trumpet / tusk sweep
      if (bkCdC <= 0f && dist <= 3.4f + p.radius && AttackTokens.HeavyFree(this) && BeyondToken()) { HowdahStomp(); return; }
      if (bkCdB <= 0f && dist >= 3f && dist <= 6.5f && AttackTokens.HeavyFree(this) && BeyondToken()) { HowdahTrumpet(p); return; }
      if (bkCdA <= 0f && dist <= 4.5f + p.radius && BeyondToken()) { HowdahTusk(p); return; }
      return;
    }
    // night: firework rain / trample / stomp, falling back to the tusk
    if (bkCdD <= 0f && dist >= 5f && dist <= 14f && AttackTokens.HeavyFree(this)
        && Nav.LineOpen(Pos, p.Pos, navSize, true, true) && BeyondToken()) { HowdahRain(p); return; }
    // HowdahTrample reports whether it started, so a failed attempt falls through to the stomp and
    // tusk in the same call.
    if (bkCdB <= 0f && dist >= 5f && dist <= 14f && AttackTokens.HeavyFree(this) && HowdahTrample(p, false)) return;
    if (bkCdC <= 0f && dist <= 3.8f + p.radius && AttackTokens.HeavyFree(this) && BeyondToken()) { HowdahStomp(); return; }
    // The tusk is the fallback, with a slightly longer reach at night than by day.
    if (bkCdA <= 0f && dist <= 5f + p.radius && BeyondToken()) HowdahTusk(p);
  }
}
}
