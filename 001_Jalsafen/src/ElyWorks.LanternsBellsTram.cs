/*
 * Builds and runs three kinds of quarter pieces: up to sixteen lantern arbors, up to seven vesper
 * bells and one tram on a three-halt rail. Each Build method makes its meshes through M, places
 * the objects and fills per-index arrays of renderers, transforms, yaws and sentinel values. The
 * Tick methods then read the clock's now, the day-time t and the cycle number. Lanterns and bells
 * share the rowV/rowUntil row arrays: lanterns use rows 0 to 15 and bell b uses row 16+b. The rail
 * first builds a run table with Runs, TramAt maps t onto that table, and TickRail moves the tram
 * and handles its rider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jalsafen {
// The quarter's world pieces: tended lanterns, vesper bells and the tram.
public static partial class ElyWorks {

  // ===================== MESHES =====================

  static MeshBuilder ArborMesh() {
    // The four submeshes, filled in order 0 to 3, line up with the four material names
    // BuildLanterns passes: marble posts, wood beams, hushvine strands and bronze fittings.
    var m = new MeshBuilder().Tex(MirrorRow);
    m.Sub(0);
    // sx and sz each take -1 and 1, placing posts at the corners x ±1.5, z ±1.1; each is centred
    // at 1.3 with height 2.6, so it spans from 0 to 2.6.
    for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2) // four posts
      m.Box(new Vector3(sx * 1.5f, 1.3f, sz * 1.1f), new Vector3(0.2f, 2.6f, 0.2f));
    m.Sub(1);
    // Two long beams sit on the post tops along x, and five slats at x -1.4 to 1.4 (step 0.7)
    // cross them along z.
    for (int sz = -1; sz <= 1; sz += 2) m.Box(new Vector3(0f, 2.66f, sz * 1.1f), new Vector3(3.5f, 0.16f, 0.18f));
    for (int i = 0; i < 5; i++) m.Box(new Vector3(-1.4f + i * 0.7f, 2.8f, 0f), new Vector3(0.12f, 0.1f, 2.6f));
    m.Sub(2); // wk_hushvine ×12
    for (int i = 0; i < Floats; i++) {
      // The first six strands hang on the z 1.12 side and the rest on -1.12; i=7 gives x -0.93, z
      // -1.12, y 2.28 and height 0.36.
      float x = -1.55f + (i % 6) * 0.62f, z = i < 6 ? 1.12f : -1.12f;
      m.Box(new Vector3(x, 2.38f - (i % 3) * 0.1f, z), new Vector3(0.2f, 0.52f - (i % 2) * 0.16f, 0.2f));
    }
    // Blobs alternate across the ridge, with even i at z 0.4 and odd i at -0.4, and each gets its
    // own last argument, 2200+i.
    for (int i = 0; i < 6; i++) m.Blob(new Vector3(-1.3f + i * 0.52f, 2.95f, i % 2 == 0 ? 0.4f : -0.4f),
      new Vector3(0.32f, 0.16f, 0.32f), 2200 + i);
    m.Sub(3); // bronze: central post and the hanging prisms
    m.Box(new Vector3(0f, 2.4f, 0f), new Vector3(0.05f, 0.5f, 0.05f));
    // The two prisms swap their first two size values, 0.30/0.12 and then 0.12/0.30.
    m.Prism(new Vector3(0f, 2.06f, 0f), 0.30f, 0.12f, 0.14f, 8, caps: true);
    m.Prism(new Vector3(0f, 1.48f, 0f), 0.12f, 0.30f, 0.10f, 8, caps: true);
    return m;
  }

  static void BuildLanterns() {
    var P = MapLayout.ElyLanterns;
    var arborM = M("lantern_arbor", 4, ArborMesh);
    var glassM = M("lantern_glass", 1, () => { var m = new MeshBuilder().Tex(16);
      m.Prism(new Vector3(0f, 1.58f, 0f), 0.27f, 0.27f, 0.48f, seg: 8, caps: true); return m; });
    var petalM = M("lantern_petals", 1, () => { var m = new MeshBuilder().Tex(16);
      for (int i = 0; i < 5; i++) { var rot = Quaternion.Euler(0f, i * 72f, 0f);
        m.Box(rot * new Vector3(0f, 0f, 0.32f), new Vector3(0.18f, 0.03f, 0.30f), rot); } return m; });
    // There are six glass materials per phase, indexed by the lantern's step (0 to 5) that
    // TickLanterns derives from its points.
    glassDay = new Material[6]; glassNight = new Material[6];
    for (int i = 0; i < 6; i++) { glassDay[i] = Row("wk_glass" + i, 0); glassNight[i] = Row("wk_glass" + i, 1); }
    var mats = new[] { "marble", "wood", "wk_hushvine", "bronze" };
    // Capped at 16 to match the fixed sixteen-slot loops in TendNear and TickLanterns.
    for (int i = 0; i < P.Length && i < 16; i++) {
      float yaw = Yaw(P[i], NearestHeart(P[i]));
      Obj("elyVigilArbor", arborM, mats, statics, P[i], yaw, true, true);
      // The glass starts on day material step 0 and is created at the origin, then moved to the
      // lantern spot.
      var g = Art.MeshObject("elyVigilGlass", glassM, glassDay[0], root, Vector3.zero, false);
      g.transform.position = P[i];
      lanGlass[i] = g.GetComponent<MeshRenderer>();
      var pet = Obj("elyVigilPetals", petalM, new[] { "asphodel" }, root,
        P[i] + Vector3.up * 1.46f, yaw, true, false);
      lanPetals[i] = pet.transform;
      lanYaw[i] = yaw;
      // These are sentinels. -1 means no light source yet; int.MinValue never equals a real cycle,
      // so the first tick registers a light; -1 forces the first material swap; and radius 0
      // forces the first radius push.
      lanLight[i] = -1; lanCycle[i] = int.MinValue; lanStepShown[i] = -1; lanR[i] = 0f;
    }
  }

  // ---- lanterns ---------------------------------------------------------------

  // A lantern's points today: its own saved value while the row beat lasts, zero past it.
  static int LanternPoints(int i, double now) =>
    OldRoom || rowUntil[i] <= now ? 0 : Mathf.Clamp(rowV[i], 0, Mathf.RoundToInt(Cfg("ely.lantern.max", 40f, 0, 60)));
  // Its full-tend light radius.
  static float LanternBase(int i, double now) =>
    Cfg("ely.lantern.r", 6f, 4f, 8f) + Cfg("ely.lantern.per", 0.075f, 0.05f, 0.1f) * LanternPoints(i, now)
    + (ElyClock.Sign == 1 ? Cfg("ely.gentle.lantern", 2f, 0f, 3f) : 0f);

  /// <summary>
  /// Uses the same lit test as TickLanterns but reads the clock fresh, so it works between ticks;
  /// it is false before Ready, for an index outside 0 to 15, or while the rule is off.
  /// </summary>
  public static bool LanternLit(int i) {
    if (!Ready || i < 0 || i >= 16 || !ElyRule.On) return false;
    double now = ElyClock.Now(); float t = ElyClock.TAt(now);
    return t >= ElyWorld.LanternLightAt(i) && now < ElyClock.PlaceDawnAt(MapLayout.ElyLanterns[i], now) && t < 1740f;
  }

  // Near a lantern: add a point; the first hit starts its row beat until morning.
  static void TendNear(Vector3 at) {
    if (!ElyRule.On || OldRoom) return;
    var P = MapLayout.ElyLanterns;
    float r = Cfg("ely.lantern.tendR", 14f, 8f, 20f), every = Cfg("ely.lantern.every", 4f, 2f, 8f);
    // There are two clocks here. now0 is unscaled seconds for the per-lantern cooldown, and now is
    // clock time, which the row beat's expiry is compared against.
    float now0 = Time.unscaledTime; double now = ElyClock.Now();
    int max = Mathf.RoundToInt(Cfg("ely.lantern.max", 40f, 0, 60));
    for (int i = 0; i < 16; i++) {
      // && binds tighter than ||, so a lantern is skipped when it is out of range (squared
      // compare: r 14 gives 196) or was tended less than every seconds ago; lanTendAt 0 means
      // never tended.
      if (D2(at, P[i]) > r * r || lanTendAt[i] > 0f && now0 - lanTendAt[i] < every) continue;
      if (LanternPoints(i, now) >= max) continue; // full
      lanTendAt[i] = now0;
      // When shared, the tend is only sent and is not applied here. Locally, an expired beat
      // restarts from 0, so rowV becomes 1; a live one at 5 becomes 6. Each tend also pushes
      // rowUntil out to morning.
      if (Net.ElyShared) Net.SendElyTend(i);
      else { rowV[i] = Mathf.Min(max, (rowUntil[i] > now ? rowV[i] : 0) + 1);
        rowUntil[i] = now + SecsToMorning(); }
      // The float shows on every accepted tend, sent or applied.
      if (!ElyRule.Quiet) Hud.Float(P[i] + Vector3.up * 3.3f, "+1", Aqua, 0.7f);
    }
  }

  static void TickLanterns(float dt, double now, float t, int cyc) {
    var P = MapLayout.ElyLanterns;
    bool on = ElyRule.On;
    // A lantern hangs a light source for its night; past its dawn it's gone.
    for (int i = 0; i < 16; i++) {
      // Once per cycle per lantern, and only while the rule is on. The old source is removed
      // first, so each lantern holds at most one light.
      if (lanCycle[i] != cyc && on) {
        if (lanLight[i] >= 0) ElyLight.Remove(lanLight[i]);
        double from = ElyClock.UtcOf(now, ElyWorld.LanternLightAt(i)),
               until = ElyClock.PlaceDawnAt(P[i], now);
        // A new cycle resets the radius to the full base, dropping any wilt from the previous
        // night.
        lanR[i] = LanternBase(i, now);
        lanLight[i] = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.Lantern,
          pos = P[i], radius = lanR[i], from = from, until = until });
        lanCycle[i] = cyc;
      }
      bool lit = on && t >= ElyWorld.LanternLightAt(i) && now < ElyClock.PlaceDawnAt(P[i], now)
        && t < 1740f;
      // Eight points per step: 0 to 7 give 0, 8 to 15 give 1, and 40 gives 5. The clamp keeps a
      // max of up to 60 inside the six materials.
      int step = Mathf.Clamp(LanternPoints(i, now) / 8, 0, 5);
      // Materials and petal scale are only touched when the step or lit state changes.
      if (step != lanStepShown[i] || lit != lanLitShown[i]) {
        lanStepShown[i] = step; lanLitShown[i] = lit;
        if (lanGlass[i]) lanGlass[i].sharedMaterial = lit ? glassNight[step] : glassDay[step];
        // Petal scale grows from 0.45 at step 0 to 1.15 at step 5.
        if (lanPetals[i]) lanPetals[i].localScale = Vector3.one * (0.45f + 0.14f * step);
      }
      // The petals spin 6 degrees per clock second on top of the build yaw; the modulo keeps the
      // double small before the float cast.
      if (lanPetals[i]) lanPetals[i].localRotation = Quaternion.Euler(0f, lanYaw[i] + (float)(now * 6.0 % 360.0), 0f);
      // while lit, night Ely near the lantern beyond the free count wilt its radius
      float rBase = LanternBase(i, now);
      if (lit) {
        // lanCount and lanSeep come from the counting pass below, so they can lag by up to 0.25 s.
        // For example, base 6, five Ely, free 2 and wilt 1 give 3; seep 0.5 gives 2.5, and the
        // floor of 3 lifts that to 3.
        int spendCount = lanCount[i] - Mathf.RoundToInt(Cfg("ely.lantern.free", 2f, 0f, 4f));
        if (spendCount > 0 || lanSeep[i] > 0f)
          rBase = Mathf.Max(Cfg("ely.lantern.min", 3f, 2f, 6f),
            rBase - Mathf.Max(0, spendCount) * Cfg("ely.lantern.wilt", 1f, 0f, 2f) - lanSeep[i]);
      }
      // With recover at 0.5 per second, climbing back from 3 to 6 takes 6 s.
      float rTarget = rBase < lanR[i] ? rBase // a loss applies instantly, recovery is gradual
        : Mathf.MoveTowards(lanR[i], rBase, Cfg("ely.lantern.recover", 0.5f, 0.2f, 1.0f) * dt);
      // Snaps to the target whenever it differs at all, and also whenever the stored
      // radius is zero or below, so a freshly built lantern always pushes its first radius to the
      // light source.
      if (rTarget != lanR[i] || lanR[i] <= 0f) { lanR[i] = rTarget;
        // The radius is stored even when the lantern has no light source to update.
        if (lanLight[i] >= 0) ElyLight.SetRadius(lanLight[i], rTarget); }
    }
    // Count night Ely within each lit lantern's radius (16 Hz, four lanterns a tick).
    if ((lanTickT -= dt) > 0f) return;
    // It is reset rather than added to, so any overshoot is dropped.
    lanTickT = 0.0625f;
    var ens = Enemy.Active;
    for (int k = 0; k < 4; k++) {
      // & 15 wraps the cursor over 0 to 15. With four lanterns per 1/16 s tick, each lantern is
      // recounted every 0.25 s.
      int i = lanCursor; lanCursor = (lanCursor + 1) & 15;
      // Reads lanLitShown, which the loop above set this same frame.
      if (!lanLitShown[i]) { lanCount[i] = 0; lanSeep[i] = 0f; continue; } // unlit lanterns count nothing
      // Counting uses the unwilted base radius, so wilting never shrinks the area being counted.
      float lr = LanternBase(i, now), r2 = lr * lr;
      int spend = 0;
      for (int x = 0; x < ens.Count; x++) { var e = ens[x];
        if (e && !e.dead && !e.illusion && e.IsEly && e.elyNight && !e.elyUnturned && D2(e.Pos, P[i]) <= r2) spend++; }
      lanCount[i] = spend;
      lanSeep[i] = Enemy.ElySeepDim(P[i], lr);
    }
  }

  // ---- bells ----------------------------------------------------------------
  static void BuildBells() {
    var P = MapLayout.ElyBells;
    // Two submeshes pair with bMats: marble for the feet, pillars and arch, and gold for the caps
    // and stud.
    var archM = M("bell_arch", 2, () => { var m = new MeshBuilder().Tex(MirrorRow);
      m.Sub(0);
      for (int s = -1; s <= 1; s += 2) { m.Box(new Vector3(s*1.05f,0.2f,0f), new Vector3(0.7f,0.4f,0.7f));
        m.Box(new Vector3(s*1.05f,1.6f,0f), new Vector3(0.42f,2.6f,0.42f)); }
      // Seven blocks at angles 0 to π in π/6 steps trace a half-ring of radius 1.05 with a 0.62
      // rise around height 2.9. Angle 0 sits at x -1.05, y 2.9, and π/2 at x 0, y 3.52; each block
      // is tilted to follow the curve.
      for (int i = 0; i < 7; i++) { float ang = i*Mathf.PI/6f;
        m.Box(new Vector3(-Mathf.Cos(ang)*1.05f, 2.9f+Mathf.Sin(ang)*0.62f, 0f),
          new Vector3(0.42f,0.36f,0.44f), Quaternion.Euler(0f,0f,-ang*Mathf.Rad2Deg+90f)); }
      m.Sub(1);
      for (int s = -1; s <= 1; s += 2) m.Box(new Vector3(s*1.05f,2.92f,0f), new Vector3(0.5f,0.08f,0.5f));
      m.Box(new Vector3(0f,3.55f,0f), new Vector3(0.16f,0.16f,0.16f), Quaternion.Euler(0f,45f,45f));
      return m; });
    var bellM = M("bell", 2, () => { var m = new MeshBuilder().Tex(16);
      m.Sub(0); // bronze: the cup and throat stub
      // The two prisms stack: the cup below and a narrow throat stub above it.
      m.Prism(new Vector3(0f,-0.72f,0f), 0.46f, 0.26f, 0.56f, seg: 8, caps: true);
      m.Prism(new Vector3(0f,-0.16f,0f), 0.26f, 0.08f, 0.16f, seg: 8, caps: true);
      m.Sub(1); // gold: the clapper and its crown stud
      m.Box(new Vector3(0f,-0.8f,0f), new Vector3(0.1f,0.22f,0.1f));
      m.Box(new Vector3(0f,0.02f,0f), new Vector3(0.06f,0.14f,0.06f));
      return m; });
    var bMats = new[] { "marble", "gold" }; var tMats = new[] { "bronze", "gold" };
    for (int i = 0; i < P.Length && i < 7; i++) {
      float yaw = Yaw(P[i], NearestHeart(P[i]));
      Obj("elyVesperArch", archM, bMats, statics, P[i], yaw, true, true);
      var p = Prop(i, "Vesper Bell", P[i], radius: 0.9f, height: 2.8f);
      // The bell hangs from this pivot 2.85 up. TickBells swings it around its local x after the
      // yaw, so the bell rocks inside the arch.
      var pivot = new GameObject("bellPivot").transform;
      pivot.SetParent(p.transform, false); pivot.localPosition = new Vector3(0f, 2.85f, 0f);
      pivot.localRotation = Quaternion.Euler(0f, yaw, 0f);
      var bm = Art.MeshObject("bell", bellM, Mats(bellM, 0, tMats), pivot, Vector3.zero, true);
      // Face receives both material sets, 0 and 1, the same pair the tram uses for day and night.
      ElyWorld.Face(bm.GetComponent<MeshRenderer>(), Mats(bellM, 0, tMats), Mats(bellM, 1, tMats), P[i]);
      bellPivot[i] = pivot; bellYaw[i] = yaw;
      Visual(p, pivot);
      // Same sentinels as the lanterns: no light yet, and a cycle value that never matches, so
      // dawnlight can be given.
      bellLight[i] = -1; bellDlCycle[i] = int.MinValue;
    }
  }

  static void StrikeBell(int b, double now) {
    // Bell rows follow the sixteen lantern rows.
    int row = 16 + b;
    var at = MapLayout.ElyBells[b];
    bellSwing[b] = Mathf.Max(bellSwing[b], 0.35f);
    // While the row isn't ready, a strike only swings the bell and clanks; no hit is counted.
    if (!RowReady(row, now)) { Clank(at); return; }
    float window = Cfg("ely.bell.window", 4f, 3f, 6f), hits = Cfg("ely.bell.hits", 3f, 2f, 5f);
    // The window runs from the first hit. With window 4 and hits 3, three strikes within 4 s
    // trigger the bell; a strike 5 s after the first starts a new count at 1.
    if (Time.time - bellFirst[b] > window) { bellHits[b] = 0; bellFirst[b] = Time.time; }
    bellHits[b]++;
    Sfx.PlayAt("chime", at, 0.25f, 0.08f);
    if (bellHits[b] < Mathf.RoundToInt(hits)) { Count(at + Vector3.up*3.6f, bellHits[b], Mathf.RoundToInt(hits), Gold); return; }
    bellHits[b] = 0;
    // Mode 2 is chosen by night and mode 1 by day, tested at the bell's own spot.
    int mode = NightAt(at, now) ? 2 : 1; // by day the call, by night the false dawn
    // Passes the ely.bell.secs and ely.bell.cd settings along with the row and mode.
    Activate(row, mode, Cfg("ely.bell.secs", 8f, 4f, 10f), Cfg("ely.bell.cd", 90f, 60f, 180f));
  }

  // Applies a bell's mode; a restore only sets up the light, with no reaction.
  static void BellApply(int b, int v, bool restore, bool mine) {
    var at = MapLayout.ElyBells[b];
    int row = 16 + b;
    // Only mode 2 with a live beat gets a light. Any earlier light is replaced, and the new one
    // ends with the beat.
    if (v == 2 && rowUntil[row] > ElyClock.Now()) { // light while the row beat persists
      if (bellLight[b] >= 0) ElyLight.Remove(bellLight[b]);
      bellLight[b] = ElyLight.Add(new ElyLightSrc { kind = ElyLightKind.Bell,
        pos = at, radius = Cfg("ely.bell.r", 16f, 10f, 20f), until = rowUntil[row] });
    }
    // A restore, or mode 0 or below, stops here, after the light is set up.
    if (restore || v <= 0) return;
    bellSwing[b] = 1f;
    Sfx.PlayAt("chime", at, 0.6f, 0.02f);
    var h = Hero;
    if (v == 1) { // the call: nearby Ely are sent off, up to a cap
      float cr = Cfg("ely.bell.callR", 18f, 10f, 24f);
      // m counts only Ely for which ElyEcoGo returned true. Because && short-circuits, ElyEcoGo
      // runs only on those that pass every earlier test, and the loop stops at cap; a cap of 0
      // sends none.
      int cap = Mathf.RoundToInt(Cfg("ely.bell.calls", 12f, 0f, 16f)), m = 0;
      var ens = Enemy.Active;
      for (int i = 0; i < ens.Count && m < cap; i++) { var e = ens[i];
        if (e && !e.dead && !e.puppet && !e.illusion && e.IsEly && D2(e.Pos, at) <= cr*cr && e.ElyEcoGo(at, 6f)) m++; }
      Fx.Ring(at + Vector3.up*0.3f, WhiteGold, 3f, 18, 4f, hot: false, size: 0.12f);
      // 900 is 30 squared against D2, so the callout shows only when the hero is within 30 units.
      if (!ElyRule.Quiet && h && D2(h.Pos, at) < 900f) Hud.Callout(at + Vector3.up*3.8f, "MORNING CALL", WhiteGold, 1.2f);
      // Dawnlight is given at most once per bell per cycle, and only on the striker's own side.
      if (mine && h) { int dawnCycle = ElyClock.Cycle;
        if (bellDlCycle[b] != dawnCycle) { bellDlCycle[b] = dawnCycle;
          ElyRule.GiveDawnlight(h, Cfg("ely.bell.dl", 5f, 0f, 10f), 9000 + b); } }
    } else { // the false dawn: staggers night Ely in range
    float r = Cfg("ely.bell.r", 16f, 10f, 20f);
    float stag = Cfg("ely.bell.stagger", 1f, 0f, 1.5f);
    var ens = Enemy.Active;
    for (int i = 0; i < ens.Count; i++) { var e = ens[i];
      if (e && !e.dead && !e.puppet && !e.illusion && !e.isBoss && e.IsEly && e.elyNight
          && !e.elyUnturned && D2(e.Pos, at) <= r*r) e.stunT = Mathf.Max(e.stunT, stag); }
    // The ring uses Floats points or 40 scaled by MobilePerf.FxScale, whichever is larger.
    Fx.Ring(at + Vector3.up*0.4f, Gold, r, Mathf.Max(Floats, Mathf.RoundToInt(40f*MobilePerf.FxScale)), 12f, hot: false, size: 0.16f);
    Fx.Glow(at + Vector3.up*2.6f, Gold, 14, 1.2f, 1.4f, 0.12f, 0.9f);
    if (!ElyRule.Quiet && h && D2(h.Pos, at) < 900f) Hud.Callout(at + Vector3.up*3.8f, "FALSE DAWN", Gold, 1.3f);
    }
  }

  static void TickBells(float dt, double now, float t, Player p) {
    var P = MapLayout.ElyBells;
    // at each toll time every bell swings; the nearest one rings, pitched down
    if (lastTollT >= 0f && t > lastTollT && t - lastTollT < 2f)
      for (int k = 0; k < ElyWorld.Tolls.Length; k++)
        if (lastTollT < ElyWorld.Tolls[k] && t >= ElyWorld.Tolls[k]) {
          // A toll fires once, when t crosses its time between frames; for example, lastTollT
          // 599.9, t 600.1 and toll 600. The gap under 2 skips big jumps and any t that went
          // backwards. rd 900 means only a bell within 30 units of the player rings.
          int ring = -1; float rd = 900f;
          for (int i = 0; i < 7; i++) { bellSwing[i] = Mathf.Max(bellSwing[i], 0.7f);
            if (p) { float d = D2(p.Pos, P[i]); if (d < rd) { rd = d; ring = i; } } }
          if (ring >= 0) { float fa = Sfx.Falloff(P[ring]);
            // Volume follows distance falloff; pitch 0.62 gives the lower tone.
            if (fa > 0.03f) Sfx.PlayPitch("chime", 0.30f * fa, 0.62f); }
        }
    lastTollT = t;
    for (int i = 0; i < 7; i++) if (bellPivot[i]) {
      if (bellSwing[i] > 0.001f) {
        // At 0.45 per second, a full swing of 1 settles in about 2.2 s and a toll's 0.7 in about
        // 1.6 s.
        bellSwing[i] = Mathf.MoveTowards(bellSwing[i], 0f, dt*0.45f); // ~2-2.5 s to rest
        // The swing is up to 26 degrees times bellSwing about x, oscillating at 7.5 rad/s.
        bellPivot[i].localRotation = Quaternion.Euler(0f, bellYaw[i], 0f)
          * Quaternion.Euler(Mathf.Sin(Time.time*7.5f)*26f*bellSwing[i], 0f, 0f);
      }
      if (bellLight[i] >= 0 && rowV[16+i] != 2) { // the light belongs to the night strike
        ElyLight.Remove(bellLight[i]); bellLight[i] = -1; }
    }
  }

  // ===================== THE RAIL =====================

  static void BuildRail() {
    var S = MapLayout.ElyHalts;
    var fwdAB = (S[1] - S[0]); fwdAB.y = 0f; fwdAB.Normalize();
    var fwdBC = (S[2] - S[1]); fwdBC.y = 0f; fwdBC.Normalize();
    // The rail ends are set 4 units in from each halt along the flattened track, so the tram stops
    // short of the halt spots.
    railA = S[0] + fwdAB * 4f; railB = S[1] - fwdAB * 4f; railC = S[2] - fwdBC * 4f;
    var m = M("tram", 5, () => { var b = new MeshBuilder().Tex(MirrorRow); // wood slate glass gold bronze
      b.Sub(0);
      // Floor 2.4 by 7; end walls stand at z ±3.44 and side walls at x ±1.15.
      b.Box(new Vector3(0f, 1.36f, 0f), new Vector3(2.4f, 0.16f, 7f));
      for (int s = -1; s <= 1; s += 2) { b.Box(new Vector3(0f, 2.4f, s * 3.44f), new Vector3(2.4f, 2f, 0.12f));
        b.Box(new Vector3(s * 1.15f, 1.85f, 0f), new Vector3(0.12f, 0.9f, 7f)); }
      // Six posts a side at z -3 to 3; the five panes at 280 fall between them.
      for (int i = 0; i <= 5; i++) for (int s = -1; s <= 1; s += 2)
        b.Box(new Vector3(s * 1.15f, 2.85f, -3f + i * 1.2f), new Vector3(0.12f, 1.1f, 0.22f));
      b.Sub(1);
      b.Box(new Vector3(0f, 3.46f, 0f), new Vector3(2.75f, 0.16f, 7.4f));
      b.Box(new Vector3(0f, 3.6f, 0f), new Vector3(1.2f, 0.12f, 7.2f));
      b.Sub(2);
      for (int i = 0; i < 5; i++) for (int s = -1; s <= 1; s += 2)
        b.Box(new Vector3(s * 1.16f, 2.85f, -2.4f + i * 1.2f), new Vector3(0.05f, 0.9f, 0.98f));
      b.Sub(3);
      for (int s = -1; s <= 1; s += 2) b.Box(new Vector3(s * 1.17f, 2.32f, 0f), new Vector3(0.06f, 0.08f, 7.02f));
      b.Sub(4);
      // Two bronze blocks under the floor at z ±2.2.
      for (int s = -1; s <= 1; s += 2) b.Box(new Vector3(0f, 1.12f, s * 2.2f), new Vector3(0.55f, 0.32f, 1.1f));
      return b; });
    var mats = new[] { "wood", "slate", "glass", "gold", "bronze" };
    // Day and night material sets; TickRail swaps between them.
    tramDay = Mats(m, 0, mats); tramNight = Mats(m, 1, mats);
    var tg = Art.MeshObject("elyTram", m, tramDay, root, Vector3.zero, true);
    tram = tg.transform; tramR = tg.GetComponent<MeshRenderer>();
    tram.position = railA; tram.rotation = Quaternion.LookRotation(fwdAB);
    // six shades inside the tram, three a side
    var sm = M("tram_shade", 1, () => { var b = new MeshBuilder();
      b.Box(new Vector3(0f, 0.55f, 0f), new Vector3(0.42f, 0.7f, 0.06f));
      b.Box(new Vector3(0f, 1.05f, 0f), new Vector3(0.26f, 0.28f, 0.06f)); return b; });
    var sMats = new[] { Row("wk_shade", 0) };
    for (int i = 0; i < 6; i++) {
      // Shades 0 to 2 sit at x -0.62 and 3 to 5 at 0.62, each at z -2, 0 or 2.
      var sg = Art.MeshObject("tramShade", sm, sMats, tram, new Vector3(i < 3 ? -0.62f : 0.62f, 1.45f, -2f + (i % 3) * 2f), false);
      sg.transform.localRotation = Quaternion.Euler(0f, i < 3 ? 90f : -90f, 0f);
      shades[i] = sg.GetComponent<MeshRenderer>();
    }
    for (int i = 0; i < 3; i++) AddRing(0, i, S[i], 3f);
    // Every real key is positive (day is at least 36), so -1 makes the first Runs call rebuild.
    runKey = -1f;
  }

  // Rebuilds the day's run table when the config changes.
  static void Runs() {
    float day = Cfg("ely.rail.day", 44f, 36f, 60f), night = Cfg("ely.rail.night", 54f, 46f, 70f), ride = Cfg("ely.rail.ride", 13f, 10f, 16f);
    // This packs the three settings into one number: 44, 54 and 13 give 445413.
    float key = day*10000 + night*100 + ride;
    if (key == runKey) return;
    runKey = key; runCount = 0; float at = 0f;
    while (runCount < runStart.Length) {
      // A run counts as night by its start time. With day 44 and night 54, run 24 starts at 1056
      // as day; night runs then go from 1100 to 1640 and day resumes at 1694.
      bool night_ = at >= 1065f && at < 1680f;
      float len = night_ ? night : day;
      // A run that would pass 1800 is dropped. In that example the last run ends at 1782, leaving
      // an 18 s tail with no run, if the arrays hold all 38 runs.
      if (at + len > 1800f) break;
      runStart[runCount] = at; runLen[runCount] = len; runNight[runCount] = night_;
      runCount++; at += len;
    }
  }

  // Position/facing/halt-kind at global time t.
  static void TramAt(float t, out Vector3 pos, out Vector3 fwd, out int halt, out bool moving) {
    float ride = Cfg("ely.rail.ride", 13f, 10f, 16f);
    var segAB = (railB - railA); segAB.y = 0f; fwd = segAB.normalized;
    // Outside every run, the tram waits at railA facing toward B.
    pos = railA; halt = 0; moving = false;
    for (int i = 0; i < runCount; i++) {
      float u = t - runStart[i]; if (u < 0f || u >= runLen[i]) continue;
      float len = runLen[i];
      if (!runNight[i]) {
        // Day run: out, wait at B, back, then rest at A. Day 44 and ride 13 give wait 9: 0 to 13
        // out, 13 to 22 at B, 22 to 35 back, 35 to 44 at A.
        float wait = Mathf.Max(2f, (len - 2f*ride)*0.5f);
        if (u < ride) { pos = Lerp(railA, railB, u/ride); moving = true; halt = -1; }
        else if (u < ride + wait) { pos = railB; halt = 1; }                          // mid wait
        else if (u < 2f*ride + wait) { pos = Lerp(railB, railA, (u-ride-wait)/ride); moving = true; halt = -1; }
        else { pos = railA; halt = 0; }
      } else {
        var segBC = (railC - railB); segBC.y = 0f;
        // Night run: out, 2 at B, 5 to C, wr at C, 5 back, 2 at B, then home. Night 54 and ride 13
        // give wr 7 and end 47, leaving 7 at A.
        float wr = Mathf.Max(2f, len - 2f*ride - 4f - 10f - 7f);
        float s0 = ride, s1 = s0 + 2f, s2 = s1 + 5f, s3 = s2 + wr, s4 = s3 + 5f, s5 = s4 + 2f, end = s5 + ride;
        if (u < s0) { pos = Lerp(railA, railB, u/ride); moving = true; halt = -1; }
        else if (u < s1) { pos = railB; halt = 1; }
        else if (u < s2) { pos = Lerp(railB, railC, (u-s1)/5f); moving = true; halt = -1; fwd = segBC.normalized; }
        else if (u < s3) { pos = railC; halt = 2; fwd = segBC.normalized; } // the far stop's wait
        else if (u < s4) { pos = Lerp(railC, railB, (u-s3)/5f); moving = true; halt = -1; fwd = segBC.normalized; }
        else if (u < s5) { pos = railB; halt = 1; }
        else if (u < end) { pos = Lerp(railB, railA, (u-s5)/ride); moving = true; halt = -1; }
        else { pos = railA; halt = 0; }
      }
      // The first run containing t decides; fwd is never reversed, so return legs keep the same
      // facing.
      return;
    }
  }
  /// <summary>
  /// Smoothstep easing: u 0.25 becomes 0.15625, so the tram starts and stops gently.
  /// </summary>
  static Vector3 Lerp(Vector3 a, Vector3 b, float u) { u = Mathf.Clamp01(u); u = u*u*(3f-2f*u); return Vector3.Lerp(a, b, u); }

  static void TickRail(float dt, double now, float t, Player p) {
    if (!tram) return;
    // Re-running Runs every 2 s picks up setting changes; Runs itself skips work while the key is
    // unchanged.
    if ((runCheck -= dt) <= 0f) { runCheck = 2f; Runs(); } // catches a config change
    TramAt(t, out var pos, out var fwd, out int halt, out bool moving);
    tram.position = pos; tram.rotation = Quaternion.LookRotation(fwd);
    // by day, past the halfway mark toward the mid stop, shades drop away
    if ((tramTickT -= dt) <= 0f) { tramTickT = 0.25f;
      bool night = NightAt(pos, now);
      if (night != tramNightShown) { tramNightShown = night; tramR.sharedMaterials = night ? tramNight : tramDay; }
      int pace = 6;
      // u is the tram's projected fraction from A to B, on either leg. Below 0.5 all six shades
      // show; u 0.75 gives 3 and u 1 gives 0.
      if (!night && moving && halt < 0) { float u = Vector3.Dot(pos - railA, (railB - railA).normalized) / Mathf.Max(1f, (railB - railA).magnitude);
        pace = u < 0.5f ? 6 : Mathf.Clamp(6 - Mathf.FloorToInt((u - 0.5f) * 12f), 0, 6); }
      if (pace != shadesShown || night != shadesNight) { shadesShown = pace; shadesNight = night;
        // Shades past pace are hidden; at night they turn to face the other way.
        for (int i = 0; i < 6; i++) if (shades[i]) { shades[i].enabled = i < pace;
          shades[i].transform.localRotation = Quaternion.Euler(0f, night ? (i < 3 ? -90f : 90f) : 0f, 0f); }
      }
    }

    // ---- stepping / riding ---------------------------------------------------
    if (!riding) return;
    if (!rider || rider != Player.I || rider.dead || rider.ghost) { EndRide(false); return; } // a ghost is off the tram
    // Keeps the rider in a 90 s channel while aboard.
    if (rider.state != Player.State.Channel) rider.StartChannel(90f, 0f);
    // rideMoved stays set once the tram has moved during this ride.
    if (moving) rideMoved = true;
    Seat();
    if (halt < 0 || moving) { stepHold = 0f; return; } // in transit: held
    // After the tram has moved, returning to halt 0 ends the ride.
    if (halt == 0 && rideMoved) { StepOff(0); return; } // back at the first stop
    // at a stop, holding a move steps off
    if (rideMoved || halt != 0) {
      // Stepping off needs a move input above 0.5 in magnitude held for Ring seconds in a row. At
      // halt 0 before departure no step-off is possible.
      if (GameInput.Move.sqrMagnitude > 0.25f) { stepHold += dt; if (stepHold >= Ring) StepOff(halt); }
      else stepHold = 0f;
    }
  }
}
} // namespace Jalsafen
