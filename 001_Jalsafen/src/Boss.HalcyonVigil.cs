/*
 * Runs the Halcyon encounter on the boss in three parts: the vigil while it sleeps, the dome
 * fight, and the per-frame looks that drive the ShepherdRig from clocks. While the boss sleeps,
 * brazier kills, poured light and ember offerings add vigil points, and most of them pass through
 * HalAddPoints, which only accepts points in S.Sleep and forwards a meter fraction to Net.
 * HalVigilTick wakes the boss once the meter is full and the local player is near. In the fight,
 * each stake takes three cracks, and when all three stakes break, HalShatter ends the dome and
 * holds a stagger. HalDomeEnd is the shared teardown that clears the dome flags, which later stake
 * hits and the rig look depend on.
 */
using UnityEngine;

namespace Jalsafen {
public partial class Boss : Unit {
  /// <summary>
  /// Stakes are indexed 0 to 2. Hits are ignored once a stake has three cracks, or when the dome is
  /// neither up nor closing.
  /// </summary>
  void HalStakeCracked (int i) {
    if (i < 0 || i > 2 || halStakeCracks[i] >= 3 || (!halDomeUp && !halDomeClosing)) return;
    // The pre-increment makes layer run 1 to 3, so the crack object index is i*3+layer-1; for
    // example, stake 1 on its second crack shows index 4.
    int layer = ++halStakeCracks[i];
    var crack = halStakeCrack[i * 3 + layer - 1];
    if (crack) crack.SetActive(true);
    var prop = halStakes[i];
    if (prop && FeelsIt) {
      Fx.Burst (prop.Pos + Vector3.up * 2.2f, HalViolet, 10, 5f, 0.1f, 0.4f, 0.6f);
      Sfx.PlayAt ("ice", prop.Pos, 0.45f, 0.08f);
    }
    if (layer < 3) return;
    // Each fully cracked stake sets its own bit, so stake 2 adds 4.
    platesBroken |= (1 << i);
    if (prop) {
      if (FeelsIt) {
        Fx.Burst (prop.Pos + Vector3.up * 2.0f, HalViolet, 24, 8f, 0.14f, 0.6f, 0.6f);
        ImpactFlash.Spawn (prop.Pos + Vector3.up * 3f, HalViolet, 2.2f, 0.18f, false);
        Sfx.PlayAt ("boom", prop.Pos, 0.5f, 0.08f);
      }
      prop.gameObject.SetActive(false);
    }
    // After the shatter, HalDomeEnd has cleared halDomeUp and halDomeClosing, so any later call
    // returns at the first guard and the shatter cannot repeat.
    if (halStakeCracks[0] >= 3 && halStakeCracks[1] >= 3 && halStakeCracks[2] >= 3) HalShatter();
  }
  void HalShatter () {
    float now = Time.time;
    if (FeelsIt) {
      // The ring has at least 6 bursts; at an FxScale of 0.5 it has round(8) = 8, spaced 45
      // degrees apart.
      for (int i = Mathf.Max(6, Mathf.RoundToInt(16f * MobilePerf.FxScale)), k = 0; k < i; k++) {
        float a = k * 360f / i;
        Fx.Burst (center + HalDir(a) * HalArenaR * 0.9f + Vector3.up * Random.Range (2f, 9f), HalViolet, 6, 7f, 0.12f, 0.6f, 0.6f);
      }
      ImpactFlash.Spawn (center + Vector3.up * 6f, Art.Hex ("e8d8ff"), 6f, 0.3f, false);
      Sfx.Play ("ice", 0.9f, 0.08f); Sfx.Play ("boom", 0.6f, 0.08f);
      PixelCamera.Shake (0.5f);
      Hud.Banner ("THE DOME SHATTERS", "Halcyon staggers - strike now!", Art.Hex ("ffd34a"));
    }
    // Passing false means not quiet, so the rig face change in HalDomeEnd is shown.
    HalDomeEnd (false);
    halStaggerUntil = now + 6f;
    // Telegraphs are cancelled before the coroutines stop, so the halGen bump also covers wind-ups
    // that were mid-flight.
    HalCancelTelegraphs ();
    StopAllCoroutines ();
    staggers = 0; raise = 0f; slamPose = 0f; lean = 0f; busy = true;
    halStaggerHold = true;
    HalPose (2, 0.6f);
    // The dome recast time is only set on the side where RunsHere holds.
    if (RunsHere) halDomeRecastAt = now + LiveConfig.F ("ely.boss.domeAgain", 40f, 20f, 90f);
  }
  /// <summary>
  /// Each dome piece is null-checked, so teardown can run even if only part of the arena was built.
  /// The quiet flag only changes the second argument of SetFace.
  /// </summary>
  void HalDomeEnd (bool quiet) {
    halDomeUp = false;
    halDomeClosing = false;
    halHeroInside = false;
    if (halDomeShell) halDomeShell.SetActive (false);
    if (halDomeRim) halDomeRim.SetActive (false);
    if (halDomeBase) halDomeBase.SetActive (false);
    if (halJudgeRing) halJudgeRing.SetActive (false);
    if (halTint) halTint.SetActive (false);
    for (int j = 0; j < 3; j++) {
      if (halSanctumGo[j]) halSanctumGo[j].SetActive (false);
      if (halStakes[j]) halStakes[j].gameObject.SetActive (false);
    }
    // The rig face and aura are only reset during the fight.
    if (shepherd && halInFight) {
      shepherd.SetFace (halNightWake, !quiet);
      shepherd.aura = 0;
    }
  }
  /// <summary>
  /// The rim alpha is fixed at 0.9. The base alpha scales with rings, so rings 0.5 gives 0.375.
  /// </summary>
  void HalDomeAlpha (float shell, float rings) {
    if (halShellMat) halShellMat.SetColor ("_BaseColor", new Color (HalViolet.r, HalViolet.g, HalViolet.b, shell));
    if (halRimMat)   halRimMat.SetColor   ("_BaseColor", new Color (HalViolet.r, HalViolet.g, HalViolet.b, 0.9f));
    if (halBaseMat)  halBaseMat.SetColor  ("_BaseColor", new Color (HalViolet.r, HalViolet.g, HalViolet.b, 0.75f * rings));
  }
  /// <summary>
  /// The alpha is stored in halTintA so that HalDomeTintLook can reapply it when the inside
  /// switches between day and night.
  /// </summary>
  void HalTintAlpha (float k) { halTintA = k; HalDomeTintLook (); }
  void HalDomeTintLook () {
    if (!halTintMat) return;
    Color c = halInsideNight ? new Color (0.290f, 0.23f, 0.42f, 0.24f)
                             : new Color (1f, 0.96f, 0.84f, 0.16f);
    // The night tint has a base alpha of 0.24, so a halTintA of 0.5 gives 0.12.
    c.a *= halTintA;
    halTintMat.SetColor ("_BaseColor", c);
  }
  void HalCancelTelegraphs () {
    // Invalidate the wind-up coroutines so a leftover mark can't fire at nothing.
    halGen++;
    // Telegraphs that are already destroyed are skipped before the list is emptied.
    for (int i = 0; i < halTgs.Count; i++)
      if (halTgs[i]) Destroy (halTgs[i].gameObject);
    halTgs.Clear ();
  }
  // The whole pose reads the boss clock every frame rather than latching "I just pressed the
  // shutter".
  void HalRigFight (float now, float dt) {
    ShepherdRig r = shepherd;
    if (!r) return;
    // Inside a raised dome the dome's own night state decides the face; otherwise the wake state
    // does.
    bool night = halDomeUp ? halInsideNight : halNightWake;
    if (night != r.NightFace) r.SetFace (night, halDomeUp);
    bool ecl = now < halEclipseUntil;
    bool rem = now < halRememberUntil;
    r.driveShutter = true;
    r.splitDeg = halAngle;
    // With a step of dt, a full close takes about one second. The lid below moves at 1.4 times
    // that speed, taking about 0.71 seconds.
    r.shutterClose = Mathf.MoveTowards (r.shutterClose, (ecl || (halDomeUp && halInsideNight)) ? 1f : 0f, dt);
    r.shutterLid = Mathf.MoveTowards (r.shutterLid, (rem || (halDomeUp && !halInsideNight)) ? 1f : 0f, dt * 1.4f);
    r.sunLit = !ecl && !(halDomeUp && halInsideNight);
    r.sunEmber = halNightWake && !rem;
    r.sunLevel = Mathf.MoveTowards (r.sunLevel, (now < halBlazeUntil || rem) ? 1f : 0.75f, dt * 2f);
    r.heartbeat = night;
    r.aura = halDomeUp ? (halInsideNight ? 2 : 1) : 0;
    // The dip goes fully down during a phase dip or a stagger, partly down while turning, and
    // otherwise returns to zero.
    r.dip = Mathf.MoveTowards (r.dip, (now < halPhaseDipUntil || halStaggerHold) ? 1f : (halTurning ? 0.35f : 0f), dt * 2.5f);
    r.sweepYaw = Mathf.MoveTowards (r.sweepYaw, 0f, dt * 40f);
    r.headYaw = Mathf.MoveTowards (r.headYaw, 0f, dt * 40f);
  }
  /// <summary>
  /// Chooses the sleeping statue's look from bands of ElyClock.T and stores T in halLastClockT, so
  /// the next frame can detect when a threshold was crossed.
  /// </summary>
  void HalDormantLook (float dt) {
    HalSetGlobal (Vector4.zero);   // the sleeping statue casts no borrowed light
    ShepherdRig r = shepherd; if (!r) return;
    float t = ElyClock.T;
    // The dawn time at the center is added to 1680, so the end of the night band and the dawn
    // window move with the location.
    float camp = 1680f + ElyClock.DawnSecs (center);
    Player me0 = Player.I;
    bool meThere = me0 && (me0.Pos - center).sqrMagnitude < 50f * 50f;
    r.driveShutter = false; r.aura = 0;
    r.dip = Mathf.MoveTowards (r.dip, 0f, dt);
    bool faceNight, lit;
    float lv, yawAdd = 0f, sweep = 0f;
    // This is the dusk band. The clock hand moves over 270 units of T, and the light level falls
    // from 1 to 0.35 over the first 180; for example, T 885 gives 1 - 0.65*0.5 = 0.675.
    if (t >= 795f && t < 1065f) {
      halDawnPosed = false;
      if (r.PoseNow >= 0) r.SetClock (1.5f);
      r.clockU = Mathf.Clamp01 ((t - 795f) / 270f);
      faceNight = t >= 1024.5f;
      lit = t < 1020f;
      lv = 1f - 0.65f * Mathf.Clamp01 ((t - 795f) / 180f);
      // Fires once, on the frame when T passes 1020. A negative halLastClockT means no earlier
      // frame exists, so nothing fires.
      if (meThere && halLastClockT >= 0f && halLastClockT < 1020f && t >= 1020f) {
        ImpactFlash.Spawn (r.SunWorld, Art.Hex ("ffd88a"), 2.6f, 0.2f, false);
        Sfx.PlayAt ("thud", r.SunWorld, 0.4f, 0.05f);
      }
    } else if (t >= 1065f && t < camp) {
      halDawnPosed = false;
      if (r.PoseNow >= 0) r.SetClock (1.5f);
      r.clockU = 1f;
      faceNight = true; lit = false; lv = 0f;
      if (t >= 1680f) yawAdd = Mathf.Clamp01 ((t - 1680f) / 6f) * HalCampYaw ();
      if (meThere && t < 1680f && (me0.Pos - center).sqrMagnitude < 30f * 30f) {
        int beat = Mathf.FloorToInt (t / 4f);
        if (beat != halLastBeat) { halLastBeat = beat; Sfx.PlayAt ("thud", r.HeadWorld, 0.15f, 0.05f); }
      }
    } else if (t >= camp && t < camp + 4f) {
      if (!halDawnPosed) {
        halDawnPosed = true;
        r.SetPose (2, 3f);
        if (meThere) {
          ImpactFlash.Spawn (r.SunWorld, Art.Hex ("fff4d6"), 3f, 0.25f, false);
          ElyTurnFx.Petals (center, 6f, Mathf.Max(4, Mathf.RoundToInt(10f * MobilePerf.FxScale)));
          Sfx.PlayAt ("chime", center, 0.4f, 0f);
        }
      }
      faceNight = false; lit = true; lv = Mathf.Clamp01 ((t - camp) / 2f);
      // The camp gaze fades back to zero over the 4 unit window while the light rises over 2.
      yawAdd = HalCampYaw () * (1f - Mathf.Clamp01 ((t - camp) / 4f));
    } else {
      if (r.PoseNow >= 0) r.SetClock (1f); halDawnPosed = false; r.clockU = 0f;
      faceNight = false; lit = true; lv = 1f;
      // This is day. Every 300 units of T, the first 12 run one full sine sweep of up to 50
      // degrees; for example, u = 3 gives sin(pi/2), so the sweep is 50.
      float u = Mathf.Repeat (t, 300f);
      if (u < 12f) {
        sweep = 50f * Mathf.Sin (u / 12f * Mathf.PI * 2f);
        if (meThere) {
          // Petals are placed every 0.35 seconds, 13 units out along the sweep, with a 30 degree
          // offset.
          if ((halSweepFxAt -= dt) <= 0f) {
            halSweepFxAt = 0.35f;       // the revealed sector is marked the way a telegraph is marked
            Vector3 gz = Quaternion.Euler (0f, transform.eulerAngles.y + sweep - 30f, 0f) * Vector3.forward;
            ElyTurnFx.Petals (World.NearestWalkable (center + gz * 13f, 60), 1.4f, 2);
          }
        }
      }
    }
    r.SetFace (faceNight, false);
    r.sunLit = lit;
    r.sunEmber = false;
    r.sunLevel = Mathf.MoveTowards (r.sunLevel, lv, dt);
    r.heartbeat = faceNight;
    // The head eases toward its target at 30 degrees per second.
    r.headYaw = Mathf.MoveTowards (r.headYaw, yawAdd, 30f * dt);
    r.sweepYaw = sweep;
    halLastClockT = t;
  }
  float HalCampYaw () {
    // Never more than a gaze: the body stays on its post, so no live collider is counted on to move.
    Vector3 f = ElyClock.Camp - center; f.y = 0f;
    float want = Mathf.Atan2 (f.x, f.z) * Mathf.Rad2Deg;
    // DeltaAngle gives the shortest signed turn. For example, a camp bearing 170 degrees away is
    // clamped to 60.
    return Mathf.Clamp (Mathf.DeltaAngle (transform.eulerAngles.y, want), -60f, 60f);
  }
  // The false noon: its cue plays only for players in arena reach.
  void HalFalseDawn () {
    Player me = Player.I;
    if (me && (me.Pos - center).sqrMagnitude < 50f * 50f) {
      RingWave.Spawn (center + Vector3.up * 0.2f, Art.Hex ("ffd88a"), HalArenaR, 1.2f, 0.4f, 2f);
      ElyTurnFx.Petals (center, 10f, Mathf.Max(6, Mathf.RoundToInt(18f * MobilePerf.FxScale)));
    }
    // The light source is only added on a night wake with the rule on. Any earlier noon light is
    // removed first, so only one exists, and it lasts 60 units of ElyClock.Now.
    if (!halNightWake || !ElyRule.On) return;
    if (halNoonLight >= 0) ElyLight.Remove (halNoonLight);
    halNoonLight = ElyLight.Add (new ElyLightSrc {
      kind = ElyLightKind.Statue, pos = center, radius = HalArenaR,
      from = 0, until = ElyClock.Now () + 60.0
    });
  }
  void HalReward () {
    Player me = Player.I; if (!me || me.ghost) return;   // a downed player keeps no spoils
    // The vigil share counts only the points this player earned personally.
    bool vigil = halVigilPersonal >= LiveConfig.F ("ely.vigilShare", 60f, 10f, 400f);
    ElyLoot.Colossus (Pos, level, halNightWake, vigil, SharedLootObserved);
    if (halNightWake) ElyRule.Embers (me, null, 65);
    me.ElyBestiaryColossus (halNightWake);
  }
  void HalVigilTick (float dt) {
    bool reconnecting = Net.Reconnecting;
    if (halWasReconnecting && !reconnecting) halVigilMine = 0f; // advisory refresh; host diff uses absolutes
    halWasReconnecting = reconnecting;
    Player me = Player.I;
    // Leaving, dying or becoming a ghost resets the pour timer, so the two second hold starts
    // over.
    if (!me || me.dead || me.ghost) { halPourT = 0f; return; }
    float d2 = (me.Pos - center).sqrMagnitude;
    bool off = LiveConfig.Off ("elyboss");
    if (d2 < 32f * 32f) {
      if (off) {
        if (Time.time - halOffFloatAt > 8f) {
          halOffFloatAt = Time.time;
          Hud.Float (center + Vector3.up * 9f, "Halcyon will not wake tonight", Art.Hex ("f2ead8"), 1.1f);
        }
      } else {
        ElyTips.Want ("ely_vigil", "THE VIGIL", "Halcyon sleeps. Kill monsters beside the four braziers, or pour your light into them, to wake it.", "ffd88a");
      }
    }
    if (off) return;
    HalPourTick (me, dt);
    // Waking needs a full meter (with a small tolerance), the player within 40 units, and the
    // respawn time passed.
    if (HalVigil >= 0.999f && d2 < 40f * 40f && Time.unscaledTime >= respawnAt) Wake (me);
  }
  void HalPourTick (Player me, float dt) {
    // Pouring needs a day brazier within 2.5 units and more than 20 dl, held for two seconds.
    int i = HalBrazierNear (me.Pos, 2.5f);
    if (i < 0 || halBrazierNight[i] || me.dl <= 20f) { halPourT = 0f; return; }   // a Night brazier takes no poured light
    halPourT += dt;
    if (halPourT < 2f) return;                 // two seconds of the same hand
    float left = HalOfferLeft ();
    if (left <= 0f) return;
    // The spend is at most 10 dl per second, never takes dl below 20, and is at most twice the
    // remaining offer. For example, with dt 0.1, dl 25 and 100 left, min(1, 5, 200) = 1 dl, which
    // gives 0.5 points.
    float spend = Mathf.Min (new[] { 10f * dt, me.dl - 20f, left * 2f });
    if (spend <= 0f) return;
    me.dl -= spend;
    float pts = spend * 0.5f;
    halOffered += pts; halPourShown += pts;
    HalAddPoints (pts, true);
    if ((halPourFxAt -= dt) <= 0f) {
      halPourFxAt = 0.2f;
      Fx.Glow (Vector3.Lerp (me.Pos, halBrazierPos[i], Random.value) + Vector3.up * (0.8f + Random.value * 0.6f), HalAqua, 1, 0.2f, 0.4f, 0.1f, 0.5f);
    }
    // halPourShown gathers points so that a float appears once per 5 points instead of every
    // frame.
    if (halPourShown >= 5f) { halPourShown = 0f; Hud.Float (halBrazierPos[i] + Vector3.up * 2f, "+5 VIGIL", HalAqua, 0.8f); }
  }
  /// <summary>
  /// The per-cycle offer cap is shared by pouring and ember offerings, and it resets when
  /// ElyClock.Cycle changes.
  /// </summary>
  float HalOfferLeft () {
    int c = ElyClock.Cycle;
    if (c != halOfferCycle) { halOfferCycle = c; halOffered = 0f; }
    return Mathf.Max (0f, LiveConfig.F ("ely.vigilOffer", 100f, 0f, 200f) - halOffered);
  }
  /// <summary>
  /// Returns the first brazier in index order within a flat radius, ignoring height. Missing
  /// braziers are skipped.
  /// </summary>
  int HalBrazierNear (Vector3 p, float r) {
    for (int i = 0; i < 4; i++) {
      if (!halBraziers[i]) continue;
      Vector3 d = p - halBrazierPos[i]; d.y = 0f;
      if (d.sqrMagnitude <= r * r) return i;
    }
    return -1;
  }
  void HalAddPoints (float pts, bool personal) {
    // Points that are zero, negative or not finite are dropped, as are any that arrive when the
    // boss is not asleep.
    if (pts <= 0f || !float.IsFinite (pts) || st != S.Sleep) return;   // the vigil is spent on waking
    // Points become a meter fraction; with the 400 default, 8 points add 0.02.
    float add = pts / LiveConfig.F ("ely.vigil", 400f, 100f, 1000f);
    // The quarter level is read before and after the add. The small epsilon lets a meter sitting
    // just below a quarter mark count as reaching it.
    int was = Mathf.FloorToInt (HalVigil * 4f + 0.0001f);
    halVigilMine += add;
    if (personal) halVigilPersonal += pts;
    Net.ElyVigilAdd (add);
    int now = Mathf.FloorToInt (HalVigil * 4f + 0.0001f);
    Player me = Player.I;
    // Logs only on the add that crosses into a full meter, and only for a player within 60 units.
    if (now >= 4 && was < 4 && me && (me.Pos - center).sqrMagnitude < 60f * 60f)
      Hud.Log ("The Vigil is kept. Halcyon stirs.", accent);
  }
  internal bool HalcyonPropHit (HalcyonProp prop, Hit h) {
    // Only direct, non-damage-over-time hits from a local player-team source count.
    if (!prop || h.isDot || !h.source || Ghosts.Is (h.source) ||
        Net.IsRemoteHand (h.source) || h.source.team != Team.Player) return false;
    Player me = Player.I;
    if (!me || me.dead || me.ghost) return false;
    // A nonzero prop kind is a stake; zero is a brazier offering.
    return prop.kind != 0 ? HalStakeHit (prop.index) : HalOffer (prop, me);
  }
  bool HalOffer (HalcyonProp prop, Player p) {
    // Offerings are only taken at a brazier that is currently Night, the counterpart to pouring,
    // which only works at day braziers.
    if (st != S.Sleep || LiveConfig.Off ("elyboss") || !halBrazierNight[prop.index]) return false;
    Vector3 d = p.Pos - prop.Pos; d.y = 0f;
    if (d.sqrMagnitude > 4.5f * 4.5f) return false;
    float now = Time.time; if (now - halOfferHitAt < 0.5f) return false;
    // The timestamp is set before the refusal checks, so refused hits also restart the 0.5 second
    // window.
    halOfferHitAt = now;
    Vector3 float_ = prop.Pos + Vector3.up * 2f;
    if (HalOfferLeft () < 1f) { Hud.Float (float_, "YOUR OFFERING IS MADE", Art.Hex ("ffd27a"), 0.8f); return false; }
    if (p.ElyShadeOn) { Hud.Float (float_, "RECOVER YOUR EMBERS FIRST", Art.Hex ("ffd27a"), 0.8f); return false; }
    if (p.ElyBank < 10) { Hud.Float (float_, "NOT ENOUGH EMBERS", Art.Hex ("ffd27a"), 0.8f); return false; }
    p.em = Mathf.Clamp (p.ElyBank - 10, 0, 999);
    // The points are capped by what remains of this cycle's offer.
    float pts = Mathf.Min (10f, HalOfferLeft ());
    halOffered += pts;
    HalAddPoints (pts, true);
    Fx.Burst (prop.Pos + Vector3.up * 1.3f, Art.Hex ("ff9a34"), 12, 4f, 0.1f, 0.5f, 0.6f);
    Hud.Float (float_, "-10 EMBERS  +10 VIGIL", Art.Hex ("ffd27a"), 0.9f);
    Sfx.PlayAt ("seal", prop.Pos, 0.35f, 0.08f);
    return true;
  }
  // Called when an Ely monster dies. It ignores puppets and illusions; a kill near a brazier
  // adds vigil points while Halcyon sleeps.
  static public void ElyMonsterDeath (Enemy e, bool credit) {
    Boss b = I;
    if (!b || !b.halcyon || !b.halDressed || b.st != S.Sleep || !e || e.puppet || e.illusion || !e.IsEly || LiveConfig.Off ("elyboss")) return;
    // Kills count within 8 units of any brazier, day or night, and the night state only changes
    // the colour.
    int i = b.HalBrazierNear (e.Pos, 8f);
    if (i < 0) return;
    float pts = HalKillPoints (e);
    if (pts <= 0f) return;
    b.HalAddPoints (pts, credit);
    Player me = Player.I;
    if (me && (me.Pos - e.Pos).sqrMagnitude < 40f * 40f) {
      Color c = b.halBrazierNight[i] ? Art.Hex ("ff9a34") : Art.Hex ("fff4d6");
      for (int k = 0; k <= 3; k++)
        Fx.Glow (Vector3.Lerp (e.Pos + Vector3.up, b.halBrazierPos[i] + Vector3.up * 1.3f, k / 3f), c, 1, 0.1f, 0.3f, 0.1f, 0.5f);
      // The label is picked from point thresholds; for example, an elite of a 12 point role scores
      // 20 and shows "+20 VIGIL".
      Hud.Float (b.halBrazierPos[i] + Vector3.up * 2.2f, pts >= 20f ? "+20 VIGIL" : pts >= 12f ? "+12 VIGIL" : pts >= 8f ? "+8 VIGIL" : "+4 VIGIL", c, 0.8f);
    }
  }
  static float HalKillPoints (Enemy e) {
    if (e.ElyFam == ElyFamily.Born) return 0f;
    if (ElySpec.TryRig (e.kind, out var rg) && rg.nightOnly) return 0f;   // night-only monsters earn nothing
    ElyRole r = e.ElyRoleOf;
    if (r == ElyRole.Born) return 0f;
    // Standard scores 8, Swarm 4, and any other role 12, so an elite Swarm scores 12.
    float p = r == ElyRole.Standard ? 8f : r == ElyRole.Swarm ? 4f : 12f;
    if (e.elite) p += 8f;   // an elite scores its class + 8
    return p;
  }

  // Adds vigil points for an event; without a sleeping Halcyon here the points go straight to the
  // shared meter.
  static public void HalcyonAddVigil (float points, Player activator) {
    Boss b = I;
    if (b && b.halcyon && b.halDressed && b.st == S.Sleep)
      b.HalAddPoints (points, activator && activator == Player.I);
    else Net.ElyVigilAdd (points / LiveConfig.F ("ely.vigil", 400f, 100f, 1000f));
  }
  void HalBraziersLook (float dt) {
    if (!halBraziers[0]) return;                   // sleeping, or the camp is far behind us
    bool off = LiveConfig.Off ("elyboss");
    // The number of lit braziers is 4 in the fight, and while asleep it follows the vigil
    // quarters; for example, a meter of 0.6 gives floor(2.4001) = 2, lighting braziers 0 and 1.
    int lit = off ? 0 : (halInFight ? 4 : (st == S.Sleep ? Mathf.Clamp (Mathf.FloorToInt (HalVigil * 4f + 0.0001f), 0, 4) : 0));
    bool probe = (halFlameStep -= dt) <= 0f;
    // The night probe and flame flicker update at about 15 times a second rather than every frame.
    if (probe) halFlameStep = 0.066666667f;
    Player me = Player.I;
    bool meNear = me && (me.Pos - center).sqrMagnitude < 60f * 60f;
    for (int i = 0; i < 4; i++) {
      if (probe) halBrazierNight[i] = ElyClock.Night (halBrazierPos[i]);
      bool on = i < lit;
      Transform f = halFlames[i];
      if (f) {
        if (f.gameObject.activeSelf != on) f.gameObject.SetActive (on);
        if (on && probe) {
          float ph = Time.time * 7.3f + i * 1.7f;
          f.localScale = new Vector3 (1f + 0.08f * Mathf.Sin (ph * 1.3f), 1f + 0.14f * Mathf.Sin (ph), 1f);
          Material fm = halBrazierNight[i] ? halFlameNight : halFlameDay;
          if (halFlameRends[i] && fm && halFlameRends[i].sharedMaterial != fm) halFlameRends[i].sharedMaterial = fm;
        }
      }
      // The ignition burst plays only when a flame changes from off to on while the player is
      // near.
      if (on && !halFlameOn[i] && meNear) {
        Color c = halBrazierNight[i] ? Art.Hex ("ff9a34") : Art.Hex ("fff4d6");
        Fx.Burst (halBrazierPos[i] + Vector3.up * 1.4f, c, 14, 4f, 0.12f, 0.6f, 0.6f);
        ImpactFlash.Spawn (halBrazierPos[i] + Vector3.up * 1.6f, c, 1.4f, 0.14f, false);
        Sfx.PlayAt ("seal", halBrazierPos[i], 0.4f, 0.08f);
      }
      halFlameOn[i] = on;
      GameObject ring = halPourRings[i];
      // The pour ring marks day braziers while the boss sleeps and the vigil is still short of
      // full.
      bool asking = !off && st == S.Sleep && lit < 4 && !halBrazierNight[i];
      if (ring && ring.activeSelf != asking) ring.SetActive (asking);
    }
  }

  void DressHalcyon () {
    halDressed = true;
    // The rest yaw follows the bearing from the center to the gate, 45 degrees off.
    Vector3 toGate = MapLayout.ElyGate - center; toGate.y = 0f;
    if (toGate.sqrMagnitude < 0.01f) toGate = Vector3.forward;   // defensive only
    halGateAngle = HalAngleOf (toGate);
    // For example, a gate due east gives atan2(1,0) = 90 degrees, so the rest yaw is 45.
    halRestYaw = Mathf.Atan2 (toGate.x, toGate.z) * Mathf.Rad2Deg - 45f;
    shepherd = ShepherdRig.Build (visual, this);
    if (shepherd) {
      // Once the rig exists, the old lift renderers and lights are turned off so the two visuals
      // do not overlap.
      foreach (var r in lift.GetComponentsInChildren<Renderer> (true)) r.enabled = false;
      foreach (var l in lift.GetComponentsInChildren<Light> (true)) l.enabled = false;
      if (core) {
        core.SetParent (shepherd.LanternPivot, false);   // borne, not floating
        core.localPosition = shepherd.SunLocal;
      }
      // The boss's radius and height come from the rig's dimensions.
      radius = shepherd.Radius; height = shepherd.Height;
    }
    HalBuildArena ();
    CacheRenderers ();
  }
}
}
