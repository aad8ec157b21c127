using UnityEngine;

namespace Jalsafen {
public class ShepherdRig : MonoBehaviour {
  // Writhe drives this, exactly as it drives HalcyonRig: one document
  // -> many creatures. The seven hows and the one constant item are
  // rig (JSON, plan 07b Lane 2); every bounce, sway and flourish that
  // was welded to them now reads half-spec.
  public const int Eclipse = 0, Hook = 1, Kneel = 2, Other = 3, Pulse = 4,
      Rain = 5, Rake = 6, Remember = 7, Rise = 8, Stand = 9, Sweep = 10,
      Turn = 11, Twin = 12, PoseCount = 13;

  // Same externally driven only-these set as HalcyonRig, plus halo:
  // 1 faint honey exhale, 2 ember when sun_ely_halcyon.
  public float clockU;
  public bool clockMode = true;
  public float sunLevel = 1f;
  public bool sunLit = true;
  public bool driveShutter, sunEmber, heartbeat;
  public float shutterLid, shutterClose, splitDeg, sweepYaw, headYaw, dip;
  public int aura;

  public float Height { get { return spec.heightDay; } }
  public float Radius { get { return spec.radius; } }
  public bool NightFace { get { return rowNight; } }

  Boss boss;
  ElySpec.Rig spec;
  ElyBody body;
  Transform root;
  Transform[] piv;
  int pn;
  Vector3[] restP, curP, fromP, curS;
  Quaternion[] curQ, fromQ;
  Vector3[] poseP;
  Quaternion[] poseQ;
  bool tracks;
  bool partTracks;
  int iPelvis = -1, iBody = -1, iHead = -1, iLantern = -1;
  int iShutter = -1, iShutterB = -1, iCrook = -1;
  int iCape0 = -1, iCape1 = -1, iCape2 = -1;
  Transform[] part;
  Vector3[] partBase;
  int[] partGroup;
  float[] partShow, partApplied;
  int aBlackSun = -1, aSunRing = -1;
  Renderer rSun, rSeams;
  int subsSun = 1, subsSeams = 1;
  string surfSun, surfSeams;
  Transform glow;
  Renderer glowRend;
  Light sun;
  Vector3 sunLocal;
  readonly int[] poseOf = new int[PoseCount];
  int pose = Stand, specPose = -1;
  float blendT = 1f, blendDur;
  static readonly string[] PoseKeys = { "eclipse", "hook", "kneel", "other", "pulse",
      "rain", "rake", "remember", "rise", "stand", "sweep", "turn", "twin" };
  bool rowNight, lanternLitShown = true, lanternEmberShown;
  float acc, time, auraAt, flourishT = -1f, lastYaw;
  long beat;
  Spring capeA, capeB, capeC, breathe;

  static Mesh glowMesh;
  static Material glowDay, glowEmber;

  // AnimerCreature owns the live-vs-memory decision; the shipped
  // Sideline becomes the stand-in here, so a restored keepsake has the
  // same first frame as a living one.
  public static ShepherdRig Build(Transform parent, Boss boss) {
    ElySpec.Rig r;
    // Returns null when the rig data is missing or has no pivots or parts, so callers must handle
    // a missing rig.
    if (!ElySpec.TryColossusRig(out r) || r.pivots == null ||
        r.parts == null || r.pivots.Length == 0) return null;
    var hostRoot = new GameObject("ShepherdRig");
    hostRoot.transform.SetParent(parent, false);
    var rig = hostRoot.AddComponent<ShepherdRig>();
    rig.Init(r, boss);
    return rig;
  }

  void Init(ElySpec.Rig s, Boss b) {
    spec = s;
    boss = b;
    body = gameObject.AddComponent<ElyBody>();
    body.tracked = true;
    root = HumanoidRig.Pivot("root", transform, Vector3.zero);
    pn = spec.pivots.Length;
    piv = new Transform[pn];
    restP = new Vector3[pn];
    curP = new Vector3[pn];
    fromP = new Vector3[pn];
    curS = new Vector3[pn];
    curQ = new Quaternion[pn];
    fromQ = new Quaternion[pn];
    // The tracks hold 21 samples of 9 floats per pivot; a shorter array turns clock tracks off and
    // pivots fall back to rest.
    tracks = spec.pivotTrack != null && spec.pivotTrack.Length >= pn * 21 * 9;
    for (int i = 0; i < pn; i++) {
      var p = spec.pivots[i];
      Transform par = root;
      // A parent must appear earlier in the list; one that comes later or is not found leaves the
      // pivot under root.
      if (!string.IsNullOrEmpty(p.parent))
        for (int j = 0; j < i; j++)
          if (spec.pivots[j].name == p.parent) { par = piv[j]; break; }
      piv[i] = HumanoidRig.Pivot(p.name, par, p.joint);
      restP[i] = curP[i] = fromP[i] = p.joint;
      curQ[i] = fromQ[i] = Quaternion.identity;
      curS[i] = Vector3.one;
      if (p.name == "pelvis") iPelvis = i;
      else if (p.name == "body") iBody = i;
      else if (p.name == "head") iHead = i;
      else if (p.name == "lantern") iLantern = i;
      else if (p.name == "shutter") iShutter = i;
      else if (p.name == "shutterb") iShutterB = i;
      else if (p.name == "crook") iCrook = i;
      else if (p.name == "cape0") iCape0 = i;
      else if (p.name == "cape1") iCape1 = i;
      else if (p.name == "cape2") iCape2 = i;
    }
    int npose = spec.poseNames != null ? spec.poseNames.Length : 0;
    bool hasPoseTrack = npose > 0 && spec.poseTrack != null &&
        spec.poseTrack.Length >= npose * pn * 9;
    // At least one slot is kept so the arrays are never empty, even with no named poses.
    poseP = new Vector3[Mathf.Max(1, npose) * pn];
    poseQ = new Quaternion[Mathf.Max(1, npose) * pn];
    // Every pose starts at -1; SetPose with an unmapped pose then leaves specPose at -1 and Pose
    // uses the rest joints.
    for (int q = 0; q < PoseCount; q++) {
      poseOf[q] = -1;
      if (hasPoseTrack)
        for (int i = 0; i < npose; i++)
          if (spec.poseNames[i] == PoseKeys[q]) { poseOf[q] = i; break; }
    }
    if (hasPoseTrack)
      for (int q = 0; q < npose; q++)
        for (int i = 0; i < pn; i++) {
          Vector3 pp, re, sc;
          ElySpec.SamplePose(ref spec, q, i, out pp, out re, out sc);
          poseP[q * pn + i] = pp;
          poseQ[q * pn + i] = Quaternion.Euler(re);
        }

    int n = spec.parts.Length;
    part = new Transform[n];
    partBase = new Vector3[n];
    partGroup = new int[n];
    partShow = new float[n];
    partApplied = new float[n];
    partTracks = spec.partTrack != null && spec.partTrack.Length >= n * 21;
    for (int i = 0; i < n; i++) {
      var info = spec.parts[i];
      Transform host = root;
      for (int j = 0; j < pn; j++)
        if (spec.pivots[j].name == info.pivot) { host = piv[j]; break; }
      var t = ElyKit.PartAuthored(host, info, spec.surface);
      part[i] = t;
      partBase[i] = t ? t.localScale : Vector3.one;
      partGroup[i] = info.group;
      // Group 2 is night-only: it starts at show 0 and inactive, matching the lit day face Apply
      // sets below.
      partShow[i] = info.group == 2 ? 0f : 1f;
      partApplied[i] = -1f;
      if (t) t.gameObject.SetActive(info.group != 2);   // night-only starts hidden
      if (info.key == "ely_halcyon_sun") {
        if (t) {
          rSun = t.GetComponent<Renderer>();
          surfSun = info.surface;
          subsSun = SubCount(t);
        }
      } else if (info.key == "ely_halcyon_seams") {
        if (t) {
          rSeams = t.GetComponent<Renderer>();
          surfSeams = info.surface;
          subsSeams = SubCount(t);
        }
      }
      else if (info.key == "ely_halcyon_n_blacksun") aBlackSun = i;
      else if (info.key == "ely_halcyon_n_sunring") aSunRing = i;
    }
    ElyKit.Apply(body, 0, false);              // opens lit (Art 7B)

    // Default sun socket, used when the spec has no "glow_sun" socket; a later match overrides an
    // earlier one.
    sunLocal = new Vector3(0f, -1.08f, 0f);
    if (spec.sockets != null)
      for (int i = 0; i < spec.sockets.Length; i++)
        if (spec.sockets[i].name == "glow_sun") sunLocal = spec.sockets[i].pos;
    if (iLantern >= 0) {
      // The glow mesh and materials are static and built once, shared by every rig.
      if (!glowMesh) {
        var gm = new MeshBuilder();
        gm.Blob(Vector3.zero, Vector3.one * 0.5f, 7711, 0f, true);
        glowMesh = gm.Build("halcyonSunGlow");
      }
      if (!glowDay) glowDay = FxArt.OrbShell(Art.Hex("fff4d6"));
      if (!glowEmber) glowEmber = FxArt.OrbShell(Art.Hex("ff9a34"));
      if (glowDay) {
        var go = Art.MeshObject("halcyonSunGlow", glowMesh, glowDay,
            piv[iLantern], sunLocal, false);
        glow = go.transform;
        glowRend = go.GetComponent<Renderer>();
      }
      var ln = new GameObject("halcyonSunLight");
      ln.transform.SetParent(piv[iLantern], false);
      ln.transform.localPosition = sunLocal;
      sun = ln.AddComponent<Light>();
      sun.type = LightType.Point;
      sun.range = 30f;
      sun.intensity = 0f;
      sun.shadows = LightShadows.None;
      sun.color = Art.Hex("fff1d6");
      sun.enabled = false;
    }
    lastYaw = transform.eulerAngles.y;
    // Zero duration makes the first Pose call apply the target at full weight.
    blendT = blendDur = 0f;
    Pose(0f);
  }

  static int SubCount(Transform t) {
    var mf = t ? t.GetComponent<MeshFilter>() : null;
    // Missing filter or mesh counts as one submesh, so ApplyLantern sets a single shared material.
    if (!mf || !mf.sharedMesh) return 1;
    int n = mf.sharedMesh.subMeshCount;
    return n < 1 ? 1 : n;
  }

  public Transform LanternPivot { get { return iLantern >= 0 ? piv[iLantern] : root; } }
  public Vector3 SunLocal { get { return sunLocal; } }
  public Vector3 SunWorld {
    get {
      return iLantern >= 0 ? piv[iLantern].TransformPoint(sunLocal)
          : transform.position + Vector3.up * 3.4f;
    }
  }
  public Vector3 HeadWorld {
    get {
      return iHead >= 0 ? piv[iHead].TransformPoint(new Vector3(0f, 0.35f, 0.6f))
          : transform.position + Vector3.up * 6f;
    }
  }
  public Vector3 CrookTip {
    get {
      return iCrook >= 0 ? piv[iCrook].TransformPoint(new Vector3(0f, 4.3f, 0.7f))
          : transform.position + Vector3.up * 5f;
    }
  }
  public Vector3 ChestWorld {
    get {
      return iBody >= 0 ? piv[iBody].position + Vector3.up * 0.6f
          : transform.position + Vector3.up * 4f;
    }
  }
  public int PoseNow { get { return clockMode ? -1 : pose; } }

  public void SetPose(int p, float secs) {
    // Out-of-range indices clamp to 0..Twin, since poseOf has one slot per pose.
    p = Mathf.Clamp(p, 0, Twin);
    // Asking again for the current pose does not restart the blend; leaving clock mode always
    // blends.
    if (!clockMode && p == pose) return;
    // The current pose is frozen as the blend source before the target changes.
    Capture();
    clockMode = false;
    pose = p;
    specPose = poseOf[p];
    blendT = 0f;
    // The floor keeps blendT / blendDur finite for a zero or negative duration.
    blendDur = Mathf.Max(0.0001f, secs);
  }
  public void SetClock(float secs) {
    if (clockMode) return;
    Capture();
    clockMode = true;
    blendT = 0f;
    blendDur = Mathf.Max(0.0001f, secs);
  }
  /// <summary>
  /// A flourish plays even when the face doesn't change; only the material swap is skipped.
  /// </summary>
  public void SetFace(bool night, bool flourish) {
    if (flourish) {
      flourishT = 0f;
      Flourish(night);
    }
    if (night == rowNight) return;
    rowNight = night;
    ElyKit.Apply(body, night ? 1 : 0, false);
    ApplyLantern();
  }

  // Plan 07F's daylight-reposition gesture, now for the Shepherd's own
  // vows. These are the Colossus's instruments, so they draw in his
  // honey, never the other creatures' signal gold -- a dual spirit
  // must not borrow that cue.
  void Flourish(bool night) {
    var col = night ? Art.Hex("ff9a34") : Art.Hex("fff4d6");
    var tip = HeadWorld;
    var lan = ChestWorld;
    ImpactFlash.Spawn(tip, col, 2.4f, 0.22f, false);
    ImpactFlash.Spawn(lan, col, 3.2f, 0.18f, false);
    RingWave.Spawn(transform.position + Vector3.up * 0.2f, col, 7f, 0.55f, 0.28f, 1.5f);
    // Particle count follows FxScale but never drops below 6.
    int n = Mathf.Max(6, Mathf.RoundToInt(20f * MobilePerf.FxScale));
    Fx.Glow(lan, col, n, 2.4f, night ? 1.6f : 1.2f, 0.12f, 1.1f);
    if (!night)
      ElyTurnFx.Petals(transform.position, 4f, Mathf.Max(4, n / 2));
  }

  void Capture() {
    for (int i = 0; i < pn; i++) {
      fromP[i] = curP[i];
      fromQ[i] = curQ[i];
    }
  }

  void LateUpdate() { long qa0 = 0; try { Step(); } finally { QaProf.Add(QaProf.S.CreatureRig, qa0); } }

  void Step() {
    // Scaled time, like the creeper and Halcyon: hit stop freezes the
    // pose with the world; the orb flash floors itself.
    float dt = Time.deltaTime;
    // Paused or hit-stopped frames return early, so time, blends and springs all hold.
    if (dt <= 0f) return;
    acc += dt;
    time += dt;
    blendT += dt;
    if (flourishT >= 0f) {
      flourishT += dt;
      if (flourishT > 0.8f) flourishT = -1f;
    }
    var hero = Player.I;
    bool near = !hero ||
        (hero.Pos - transform.position).sqrMagnitude < 30f * 30f;
    // Far rigs run at a lower rate unless a blend is in progress, so blends stay smooth at any
    // distance.
    float rate = LodeQuality.RigRate(near || blendT < blendDur);
    if (!AnimClock.Due(acc, rate, ref beat, 0.07f)) return;
    // A long gap is capped at 0.1 s so the springs and show easing don't jump.
    float step = Mathf.Min(acc, 0.1f);
    acc = 0f;
    Pose(step);
    Lantern(hero);
    Aura(step, near);
  }

  void Pose(float dt) {
    // Smoothstep of the blend fraction: w = 0.5 stays 0.5, w = 0.25 becomes 0.156, so a pose
    // change eases in and out instead of starting at full speed.
    float w = blendDur <= 0.0001f ? 1f : Mathf.Clamp01(blendT / blendDur);
    w = w * w * (3f - 2f * w);
    float breath = breathe.Step(Mathf.Sin(time * Mathf.PI * 0.45f),
        0.6f, 0.9f, dt);
    // Cape/hem lag from root yaw: the spec's cape0..2 chase a damped
    // drag proportional to the body's yaw rate (a turn, Writhe's yaw
    // punch), gust layered over it -- the old hem.Chase fed from yaw.
    float yaw = transform.eulerAngles.y;
    // DeltaAngle keeps the 359 -> 1 wrap a 2 degree step instead of a 358 degree spin.
    float yawRate = dt > 0f ? Mathf.DeltaAngle(lastYaw, yaw) / dt : 0f;
    lastYaw = yaw;
    // Drag opposes the yaw rate and is capped at 14: a turn at 50 deg/s gives -6, and anything
    // past about 117 deg/s saturates.
    float drag = Mathf.Clamp(-yawRate * 0.12f, -14f, 14f);
    float c0 = capeA.Step(drag * 0.5f, 1.4f, 0.55f, dt);
    float c1 = capeB.Step(drag * 0.8f, 1.1f, 0.5f, dt);
    float c2 = capeC.Step(drag, 0.9f, 0.45f, dt);
    for (int i = 0; i < pn; i++) {
      Vector3 p;
      Vector3 s = Vector3.one;
      Quaternion q;
      if (clockMode && tracks) {
        Vector3 re;
        ElySpec.SamplePivot(ref spec, i, clockU, out p, out re, out s);
        q = Quaternion.Euler(re);
      } else if (!clockMode && specPose >= 0) {
        int k = specPose * pn + i;
        p = poseP[k];
        q = poseQ[k];
      } else {
        p = restP[i];
        q = Quaternion.identity;
      }
      // Positions interpolate from the captured pose to the target; at w >= 1 the target is used
      // directly, so a finished blend costs no lerp.
      Vector3 fp = w >= 1f ? p : Vector3.LerpUnclamped(fromP[i], p, w);
      Quaternion fq = w >= 1f ? q : Quaternion.Slerp(fromQ[i], q, w);
      curP[i] = fp;
      curQ[i] = fq;
      curS[i] = s;
      // Layered root motion and the cloak ride the flat offsets here,
      // so both the authored track and the memory pose carry them.
      if (i == iPelvis) fp += Vector3.up * (breath * 0.035f - dip * 0.55f);
      else if (i == iBody)
        fq *= Quaternion.Euler(breath * 1.1f + dip * 9f, sweepYaw, 0f);
      else if (i == iHead)
        fq *= Quaternion.Euler(-breath * 0.8f, headYaw, 0f);
      else if (i == iCape0) fq *= Quaternion.Euler(c0 + breath * 0.6f, 0f, 0f);
      else if (i == iCape1) fq *= Quaternion.Euler(c1, 0f, 0f);
      else if (i == iCape2) fq *= Quaternion.Euler(c2, 0f, 0f);
      var t = piv[i];
      t.localPosition = fp;
      t.localRotation = fq;
      if (t.localScale != s) t.localScale = s;
      // The Writhe's split reads two ways and keeps both: when he
      // opens, the lid lifts straight UP (the Divider's own move --
      // one gesture, sixteen wings); when field regalia carries,
      // every lamp panel of either lantern swings up on its own hinge
      // in step with the dark cap, depth unchanged.
      if (driveShutter) {
        if (i == iShutter) {
          float lidYaw = 0f;
          if (iLantern >= 0) {
            // The split direction is given in world axes; bringing it into lantern space turns it
            // into a local yaw, so the lid tracks the split however the lantern is posed.
            float th = splitDeg * Mathf.Deg2Rad;
            var si = piv[iLantern].InverseTransformDirection(new Vector3(
                Mathf.Cos(th), 0f, Mathf.Sin(th)));
            // A direction almost parallel to the lantern's local up has no usable yaw, so lidYaw
            // stays 0 rather than taking Atan2 of near-zero values.
            if (si.x * si.x + si.z * si.z > 1e-5f)
              lidYaw = Mathf.Atan2(si.x, si.z) * Mathf.Rad2Deg;
          }
          t.localRotation = Quaternion.Euler(
              -Mathf.Clamp01(shutterLid) * 118f, lidYaw, 0f);
        } else if (i == iShutterB) {
          t.localRotation = Quaternion.Euler(
              0f, Mathf.Clamp01(shutterClose) * 180f, 0f);
        }
      }
    }
    Parts(dt);
  }

  // Authored part show-scales, both wayfinding senses kept: the night
  // regalia (field hinge, rings, star, shards) rests down and rises
  // with night, the day group sets with it; plus Halcyon's heart-beat.
  void Parts(float dt) {
    bool flour = flourishT >= 0f;
    float hb = 1f;
    if (heartbeat && rowNight) {
      float u = Mathf.Repeat(ElyClock.T, 4f);
      // A 0.35 s pulse once every 4 s, peaking at 1.16 times, on the black sun and sun ring only.
      if (u < 0.35f) { hb = 1f + 0.16f * Mathf.Sin(u / 0.35f * Mathf.PI); }
    }
    // Part show-scales ride the long tracks while the cycle breathes,
    // exactly as the creeper's core / shell / ring do; during a hop
    // and in Other, where the cycle IS parked on a night, the
    // wayfinding groups return control and ease to their default.
    bool clockParts = clockMode && partTracks && blendT >= blendDur;
    for (int i = 0; i < part.Length; i++) {
      var t = part[i];
      if (!t) continue;
      float want;
      if (clockParts) want = ElySpec.SamplePart(ref spec, i, clockU);
      else want = partGroup[i] == 2 ? (rowNight ? 1f : 0f)
          : partGroup[i] == 1 ? (rowNight ? 0f : 1f) : 1f;
      float show = partShow[i];
      // Show values approach the target at 8 per second normally, 2.2 during a flourish, so a face
      // change with flourish unfolds over about half a second.
      show = Mathf.MoveTowards(show, want, dt * (flour ? 2.2f : 8f));
      partShow[i] = show;
      // The sine bump overshoots mid-reveal: at show 0.5 the scale is 1.18 times, and at 0 or 1
      // the bump is zero.
      float v = show <= 0f ? 0f : show *
          (1f + 0.18f * Mathf.Sin(Mathf.Clamp01(show) * Mathf.PI));
      if (i == aBlackSun) v *= hb;
      else if (i == aSunRing) v *= hb;
      // Changes under 0.002 are skipped to avoid rewriting scale every frame; partApplied starts
      // at -1 so the first pass always applies.
      if (Mathf.Abs(v - partApplied[i]) < 0.002f) continue;
      partApplied[i] = v;
      bool on = v > 0.01f;
      if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
      if (on) t.localScale = partBase[i] * v;
    }
  }

  void Lantern(Player hero) {
    // Materials are swapped only when the lit or ember flags differ from what was last shown.
    if (sunLit != lanternLitShown || sunEmber != lanternEmberShown)
      ApplyLantern();
    float lv = Mathf.Clamp01(sunLevel);
    if (glow) {   // 15 Hz, reasoned: a sun burning in the chest
      // Time is floored to 15 steps per second, so the flicker changes in steps rather than
      // smoothly.
      float fl = 1f + 0.06f * Mathf.Sin(Mathf.Floor(time * 15f) / 15f * 2.1f);
      float gs = sunLit ? (0.75f + 0.7f * lv) * fl : 0f;
      // The glow hides when sun level is near zero even while lit.
      bool gOn = gs > 0.02f && lv > 0.02f;
      if (glow.gameObject.activeSelf != gOn) glow.gameObject.SetActive(gOn);
      if (gOn) glow.localScale = Vector3.one * gs;
    }
    if (sun) {
      bool far = hero && (hero.Pos - transform.position).sqrMagnitude > 60f * 60f;
      // The point light needs a boss that is alive, a quality tier under 2 and a player within 60
      // units; with no player it isn't counted as far.
      bool on = sunLit && lv > 0.05f && LodeQuality.Tier < 2 && !far && boss && !boss.dead;
      if (sun.enabled != on) sun.enabled = on;
      if (on) sun.intensity = 1.7f * lv;
    }
  }

  void ApplyLantern() {
    lanternLitShown = sunLit;
    lanternEmberShown = sunEmber;
    // Material row 0 is lit and row 1 is unlit.
    int a = sunLit ? 0 : 1;
    if (rSun && surfSun != null) {
      if (subsSun <= 1) rSun.sharedMaterial = ElyMats.Get(surfSun, a);
      else rSun.sharedMaterials = ElyMats.Rows(surfSun, a, subsSun);
    }
    if (rSeams && surfSeams != null) {
      if (subsSeams <= 1) rSeams.sharedMaterial = ElyMats.Get(surfSeams, a);
      else rSeams.sharedMaterials = ElyMats.Rows(surfSeams, a, subsSeams);
    }
    if (glowRend) {
      var m = sunEmber ? glowEmber : glowDay;
      if (m && glowRend.sharedMaterial != m) glowRend.sharedMaterial = m;
    }
    if (sun) sun.color = sunEmber ? Art.Hex("ffb46a") : Art.Hex("fff1d6");
  }

  // The authored wayfinding auras, off unless the wake asks: 1 a faint
  // honey motif that drifts away, 2 ember, both only while near.
  void Aura(float dt, bool near) {
    if (aura == 0 || !near) return;
    // The countdown spaces out spawns: at FxScale 1 one every 0.2 s, and the scale is floored at
    // 0.25, so the gap never exceeds 0.8 s.
    if ((auraAt -= dt) > 0f) return;
    auraAt = 0.2f / Mathf.Max(0.25f, MobilePerf.FxScale);
    var pos = ChestWorld + new Vector3(
        Random.Range(-2.2f, 2.2f), Random.Range(-1.5f, 1.2f),
        Random.Range(-1.6f, 1.6f));
    if (aura == 2)
      Fx.Glow(pos, Art.Hex("ff9a34"), 1, 0.4f, 1.4f, 0.10f, 1f);
    else {
      Fx.Glow(pos, Art.Hex("fff4d6"), 1, 0.4f, 0.9f, 0.10f, 1.1f);
      if (Random.value < 0.15f) ElyTurnFx.Petals(pos, 0.8f, 1);
    }
  }
}
}
