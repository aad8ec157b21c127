/*
 * Builds and animates a procedural rig for one enemy: a Gnomon branch (legs, hub, dial, blade,
 * ground shadow) and a branch for every other kind (coat, hem, halos, ledger, staff, tally cone
 * and beam). Build creates pivots and parts from the spec and caches each pivot's day (su 0) and
 * night (su 1) anchors and each part's day and night scale factor. It then resolves named indices
 * and adds the corruption pieces and the per-kind extras. On each throttled pose, Animate first
 * resets every pivot absolutely through PoseFace, then layers relative offsets with Add, Scale and
 * Spin from Gnomon, Tally or Death, and finally updates the shadow or cone in Extras. That order
 * matters, because the offsets would otherwise pile up from frame to frame. The public drive
 * fields are plain flags and values that owner code sets and that the next pose reads.
 */
namespace Jalsafen
{
  using UnityEngine;
  using UnityEngine.Rendering;

  // Procedural rig for the roaming Ely enemies: pivots and parts pose between the spec's day
  // and night anchors, with per-kind walk, attack, turn and death motion on top.
  public sealed class ElyRoamerRig : FluidRig
  {
    /// <summary>
    /// Height of the rig's top in scaled units: the day or night spec height at rest, or a lerp
    /// between them by su during a turn or QA pose.
    /// </summary>
    public float VisualTop { get { return top; } }

    /// <summary>
    /// Set after the first Animate pass, so a non-positive dt poses only once unless a QA pose is
    /// active.
    /// </summary>
    bool elyPosed0;

    // ------------------------------------------------------------ drives
    public float slam;
    /// <summary>
    /// While true, HandYaw drives the blade and shadow yaw; Hand sets it and ClearAttack clears it.
    /// </summary>
    public bool hand;
    float handT0;
    public bool stab;
    public bool strokes;
    public bool shadowOn;
    public bool paused;
    public bool coneOn;
    public bool coneFlash;
    public float coneYaw;
    /// <summary>
    /// Ray lengths for the cone fan, left to right, with index 4 as the centre ray; read only when
    /// at least nine entries are present.
    /// </summary>
    public float[] rays;

    // ------------------------------------------------------------- state
    Enemy owner;
    EnemyKind kind;
    ElySpec.Rig spec;
    ElyBody body;
    Transform[] piv;
    /// <summary>
    /// Per-pivot day (d) and night (n) anchors for position (P), Euler rotation (E) and scale (S),
    /// indexed like piv.
    /// </summary>
    Vector3[] dP, nP, dE, nE, dS, nS;
    Transform[] part;
    Vector3[] partBase;
    /// <summary>
    /// Per-part scale multipliers at day and night; a value of zero or near zero hides the part.
    /// </summary>
    float[] partDay, partNight;
    /// <summary>
    /// Mirrors each part's active state, so SetPart calls SetActive only when the state changes.
    /// </summary>
    bool[] partOn;
    Transform cDay, cNight;
    float seed;
    int[] iLeg;
    /// <summary>
    /// One spring per smoothed channel; sLean and sRoll serve both Gnomon and Tally, since a rig
    /// runs only one of them.
    /// </summary>
    Spring sLean, sRoll, sDialX, sDialZ, sBlade, sHemP, sHemR;
    Transform shadowT, coneT, beamT;
    MeshRenderer coneR;
    Mesh coneMesh;
    Vector3[] coneV;
    /// <summary>
    /// Ray lengths the cone mesh currently holds; BuildExtras starts them at 12.
    /// </summary>
    readonly float[] coneShown = new float[9];
    bool hatDropped;
    /// <summary>
    /// An index of -1 means the pivot or part is absent; Add, Scale, Spin and SetPart ignore
    /// negative indices.
    /// </summary>
    int iHub = -1, iDial = -1, iBlade = -1;
    int iCoat = -1, iHem = -1, iHat = -1, iHaloL = -1, iHaloR = -1, iMask = -1;
    int iLedger = -1, iStaff = -1;
    /// <summary>
    /// These two index part, not piv.
    /// </summary>
    int pHat = -1, pLedger = -1;

    // ------------------------------------------------------------------ build
    public static ElyRoamerRig Build(Transform parent, Enemy owner, ElySpec.Rig spec,
                                     float scale, bool corrupted) {
      // Setup runs in a fixed order: pivots before parts, because parts find their pivot by name;
      // Index after both; CrackAnchor and Corrupt after Index, since they use its indices; and a
      // first PoseFace last, so the rig starts at rest.
      var go = new GameObject("ElyRoamerRig");
      go.transform.SetParent(parent, false);
      var r = go.AddComponent<ElyRoamerRig>();
      r.owner = owner;
      r.kind = spec.kind;
      r.spec = spec;
      r.s = scale;
      r.scaleBase = scale;
      // Random phase in radians between 0 and about 2π, used to desynchronise halo and mask motion
      // between instances.
      r.seed = Random.value * 6.2832f;
      r.root = CreatureRig.Pivot(go.transform, Vector3.zero, "root");
      r.root.localScale = Vector3.one * scale;

      // A null pivot array gives zero pivots, and every later pivot loop then does nothing.
      int pn = spec.pivots != null ? spec.pivots.Length : 0;
      r.piv = new Transform[pn];
      r.dP = new Vector3[pn]; r.nP = new Vector3[pn];
      r.dE = new Vector3[pn]; r.nE = new Vector3[pn];
      r.dS = new Vector3[pn]; r.nS = new Vector3[pn];
      // Sampling is enabled only when the track array holds at least pn*21*9 values. Otherwise the
      // anchors come from the joints, with zero rotation and unit scale, and PoseFace never
      // samples.
      r.tracks = pn > 0 && spec.pivotTrack != null && spec.pivotTrack.Length >= pn * 21 * 9;
      for (int i = 0; i < pn; i++) {
        var p = spec.pivots[i];
        var par = r.root;
        if (!string.IsNullOrEmpty(p.parent)) {
          // Only earlier pivots are searched, so a parent must appear before its child in
          // spec.pivots; an unmatched name falls back to root.
          for (int j = 0; j < i; j++) {
            if (spec.pivots[j].name == p.parent) { par = r.piv[j]; break; }
          }
        }
        r.piv[i] = CreatureRig.Pivot(par, p.joint, p.name);
        if (r.tracks) {
          // Sampling at 0 and 1 caches both rest anchors, so a rest pose needs no sampling.
          ElySpec.SamplePivot(ref spec, i, 0f, out r.dP[i], out r.dE[i], out r.dS[i]);
          ElySpec.SamplePivot(ref spec, i, 1f, out r.nP[i], out r.nE[i], out r.nS[i]);
        } else {
          r.dP[i] = r.nP[i] = p.joint; r.dE[i] = r.nE[i] = Vector3.zero;
          r.dS[i] = r.nS[i] = Vector3.one;
        }
      }

      int n = spec.parts != null ? spec.parts.Length : 0;
      r.part = new Transform[n];
      r.partBase = new Vector3[n];
      r.partDay = new float[n];
      r.partNight = new float[n];
      r.partOn = new bool[n];
      r.partTracks = n > 0 && spec.partTrack != null && spec.partTrack.Length >= n * 21;
      for (int i = 0; i < n; i++) {
        var pi = spec.parts[i];
        Transform par = null;
        // A part whose pivot name matches no pivot is hung from root.
        for (int j = 0; j < pn; j++) {
          if (spec.pivots[j].name == pi.pivot) { par = r.piv[j]; break; }
        }
        if (!par) par = r.root;
        var t = ElyKit.PartAuthored(par, pi, spec.surface);
        r.part[i] = t;
        // If PartAuthored returns nothing, the slot stays empty and SetPart skips it.
        r.partBase[i] = t ? t.localScale : Vector3.one;
        // Without part tracks, group 2 parts are hidden by day, group 1 parts are hidden by night,
        // and all others show at full scale in both.
        r.partDay[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 0f)
                                    : pi.group == 2 ? 0f : 1f;
        r.partNight[i] = r.partTracks ? ElySpec.SamplePart(ref spec, i, 1f)
                                      : pi.group == 1 ? 0f : 1f;
        // Starts from the part's actual active state, so the first SetPart toggles only when
        // needed.
        r.partOn[i] = t && t.gameObject.activeSelf;
      }

      r.Index();
      r.CrackAnchor();
      if (corrupted) r.Corrupt();
      r.BuildExtras();
      // Takes the body from the owner when one is given, else searches this object's parents.
      r.body = owner ? ElyKit.BodyOf(owner) : go.GetComponentInParent<ElyBody>();
      if (r.body) r.body.tracked = true;
      r.top = spec.heightDay * scale;
      // Starts on the night anchors only when the owner is at night and not unturned.
      r.PoseFace((owner && owner.elyNight && !owner.elyUnturned) ? 1f : 0f, true);
      return r;
    }

    /// <summary>
    /// Linear search returning the first pivot with that name, or -1.
    /// </summary>
    int P(string n) {
      if (spec.pivots == null) return -1;
      for (int i = 0; i < spec.pivots.Length; i++)
        if (spec.pivots[i].name == n) return i;
      return -1;
    }

    /// <summary>
    /// Parts are keyed as stem, underscore, suffix; for example stem "a" with suffix "hat" matches
    /// key "a_hat".
    /// </summary>
    int Pa(string suffix) {
      if (spec.parts == null) return -1;
      string key = spec.stem + "_" + suffix;
      for (int i = 0; i < spec.parts.Length; i++)
        if (spec.parts[i].key == key) return i;
      return -1;
    }

    /// <summary>
    /// Only the indices of the rig's own kind are resolved; the rest stay -1, so the other kind's
    /// helpers do nothing.
    /// </summary>
    void Index() {
      if (kind == EnemyKind.Gnomon) {
        iHub = P("hub"); iDial = P("dial"); iBlade = P("gnomon");
        iLeg = new int[] { P("leg0"), P("leg1"), P("leg2"), P("leg3") };
      } else {
        iCoat = P("coat"); iHem = P("hem"); iHat = P("hat");
        iHaloL = P("halo_l"); iHaloR = P("halo_r"); iMask = P("mask");
        iLedger = P("ledger"); iStaff = P("staff");
        pHat = Pa("hat"); pLedger = Pa("n_ledger");
      }
    }

    // Gives the gnomon a mask pivot just proud of its dial face when the spec has none.
    void CrackAnchor() {
      if (kind != EnemyKind.Gnomon || iDial < 0 || P("mask") >= 0) return;
      // The new pivot is not added to piv, so no helper moves it directly; it follows the dial
      // through parenting.
      var pv = CreatureRig.Pivot(piv[iDial], new Vector3(0f, 0.306f, 0.72f), "mask");
      pv.localRotation = Quaternion.Euler(90f, 0f, 0f);
    }

    // A day-side ribbon and a night-side eye, swapped at the flash edge by PoseFace.
    void Corrupt() {
      // Both corruption pieces hang from one pivot: the dial for the gnomon, the mask otherwise,
      // or root when that pivot is absent.
      Transform pv, eye;
      Vector3 lp, el;
      float len;
      if (kind == EnemyKind.Gnomon) {
        pv = iDial >= 0 ? piv[iDial] : root;
        lp = new Vector3(0f, 0.27f, -0.88f);
        len = 0.36f;
        eye = pv;
        el = new Vector3(0.13f, 0.32f, -0.88f);
      } else {
        pv = iMask >= 0 ? piv[iMask] : root;
        lp = new Vector3(0f, 0.04f, 0.05f);
        len = 0.42f;
        eye = pv;
        el = new Vector3(0.09f, -0.06f, 0.05f);
      }
      cDay = ElyKit.Part(pv, "ely_corrupt_ribbon", 1f, "obsidian", new Vector3(len, 0.05f, 0.05f), lp);
      cNight = ElyKit.Part(eye, "ely_corrupt_eye4", 1f, "core", new Vector3(0.05f, 0.05f, 0.02f), el);
    }

    void BuildExtras() {
      if (kind == EnemyKind.Gnomon) {
        // The mesh and material are static, built by the first rig and shared by all later ones.
        if (!shadowMesh) {
          // A tapering strip pointing along +z, 7.5 m long, scaled by shadowLen at runtime.
          var mb = new MeshBuilder();
          var rt = Vector3.right; var a = new Vector3(0f, 0f, 1f);
          var b = new Vector3(0f, 0f, 7.5f);
          // The strip is 1 m wide at z 1 and narrows to 0.28 m at z 7.5.
          mb.QuadUV(a - rt * 0.5f, b - rt * 0.14f, b + rt * 0.14f, a + rt * 0.5f,
                    Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
          shadowMesh = mb.Build("elyGnomonShadow");
        }
        if (!shadowMat) shadowMat = Art.UnlitMat("white", new Color(0.102f, 0.141f, 0.251f, 0.45f),
                                                 true, false, false);
        var o = Art.MeshObject("ely_gnomon_shadow", shadowMesh, shadowMat, transform,
                               new Vector3(0f, 0.03f, 0f), false);
        var sr = o.GetComponent<MeshRenderer>();
        if (sr) sr.receiveShadows = false;
        shadowT = o.transform;
        // Starts hidden; Extras turns it on.
        o.SetActive(false);
        return;
      }
      // The Longwalker: one triangle fan whose vertices are rewritten only on ray-length
      // change, so a held target does not re-upload the mesh.
      coneMesh = new Mesh(); coneMesh.name = "elyTallyCone"; coneMesh.MarkDynamic();
      coneV = new Vector3[10];
      var uv = new Vector2[10];
      int[] tri = new int[24];
      for (int i = 0; i < 9; i++) {
        // Nine rim rays spread from -15° to +15° in 3.75° steps; for example, i 4 gives 0°,
        // straight ahead. Vertex 0 stays at the origin as the apex.
        float a = (-15f + 3.75f * i) * Mathf.Deg2Rad;
        coneV[1 + i] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * 12f;
        coneShown[i] = 12f;
      }
      // Eight triangles, each joining the apex to two adjacent rim vertices, use the 24 indices.
      for (int i = 0; i < 8; i++) { tri[i * 3] = 0; tri[i * 3 + 1] = 1 + i; tri[i * 3 + 2] = 2 + i; }
      coneMesh.vertices = coneV; coneMesh.uv = uv; coneMesh.triangles = tri;
      // Bounds centred 6 m ahead and 14 m across cover the default 12 m fan.
      coneMesh.bounds = new Bounds(new Vector3(0f, 0f, 6f), new Vector3(14f, 1f, 14f));
      if (!coneMat) coneMat = Art.UnlitMat("white",
          new Color(1f, 0.957f, 0.839f, 0.12f), true, false, false);
      // The flash material takes the enemy telegraph color.
      if (!flashMat) flashMat = Art.UnlitMat("white",
          new Color(Telegraph.EnemyColor.r, Telegraph.EnemyColor.g, Telegraph.EnemyColor.b,
                    0.26f), true, false, false);
      var co = Art.MeshObject("ely_tally_cone", coneMesh, coneMat, transform, Vector3.zero, false);
      coneR = co.GetComponent<MeshRenderer>();
      if (coneR) coneR.receiveShadows = false;
      coneT = co.transform;
      co.SetActive(false);

      // A cream slab from the staff tip toward the cone, two crossed double-sided quads so no
      // back face drops out.
      if (!beamMesh) {
        var mb = new MeshBuilder();
        for (int q = 0; q < 2; q++) {
          // Quad pair 0 lies flat in the xz plane and pair 1 stands in the yz plane. Each is added
          // with both windings, and the slab widens from 0.18 to 1.4 over one unit of z, which
          // Extras stretches to the beam length.
          var n2 = q == 0 ? Vector3.right : Vector3.up;
          var a = -n2 * 0.09f; var b = n2 * 0.09f;
          var c = n2 * 0.7f + Vector3.forward; var d = -n2 * 0.7f + Vector3.forward;
          mb.QuadUV(a, d, c, b, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
          mb.QuadUV(b, c, d, a, Vector2.zero, Vector2.up, Vector2.one, Vector2.right);
        }
        beamMesh = mb.Build("elyTallyBeam");
      }
      if (!beamMat) beamMat = Art.UnlitMat("white",
          new Color(1f, 0.957f, 0.839f, 0.07f), true, false, false);
      var be = Art.MeshObject("ely_tally_beam", beamMesh, beamMat, transform, Vector3.zero, false);
      var br = be.GetComponent<MeshRenderer>();
      if (br) { br.receiveShadows = false; br.shadowCastingMode = ShadowCastingMode.Off; }
      beamT = be.transform;
      be.SetActive(false);
    }

    /// <summary>
    /// Clears the attack drives plus pause and flash; shadow, cone and ray settings are kept.
    /// </summary>
    public void ResetDrives() {
      ClearAttack(); paused = false; coneFlash = false;
    }
    public void ClearAttack() {
      slam = 0f; hand = false; stab = false; strokes = false;
    }
    /// <summary>
    /// Records the sweep start yaw, direction sign, start time, first delay and step period; the
    /// step is floored at 0.05 s so HandYaw's division stays bounded.
    /// </summary>
    public void Hand(float startYaw, float dir, float t0, float first, float step) {
      hand = true; handStart = startYaw; handDir = dir; handT0 = t0;
      handFirst = first; handStep = Mathf.Max(0.05f, step);
    }
    float handDir = 1f, handStep = 0.3f;

    /// <summary>
    /// Yaw advances 18° per elapsed step after the first delay, capped at 5 steps (90°). Example:
    /// start 10, dir -1, t0 0, first 0.2, step 0.3 at now 0.8 gives 2 steps, so 10 - 36 = -26.
    /// </summary>
    float HandYaw(float now) {
      float steps = Mathf.Clamp((now - handT0 - handFirst) / handStep, 0f, 5f);
      return handStart + handDir * 18f * steps;
    }

    /// <summary>
    /// Runs at most once: it places a copy of the hat mesh on the ground beside the enemy, destroys
    /// the copy after at least 1 s, and hides the real hat. Because hatDropped is set before the
    /// mesh checks, PoseFace keeps the hat hidden from then on even if no copy is made.
    /// </summary>
    public void DropHat(float seconds) {
      if (hatDropped || pHat < 0 || pHat >= part.Length || !part[pHat]) return;
      hatDropped = true;
      var hat = part[pHat];
      var mf = hat.GetComponent<MeshFilter>();
      var mr = hat.GetComponent<MeshRenderer>();
      if (!mf || !mr || !mf.sharedMesh) return;
      var go = new GameObject("ely_longwalker_hat_left");
      if (WorldGen.DynRoot) go.transform.SetParent(WorldGen.DynRoot, true);
      // The copy rests at world height 0.08, 0.7 m to the rig's right, tilted, and yawed 40° from
      // the rig.
      var p = hat.position; p.y = 0.08f;
      p += transform.right * 0.7f;
      go.transform.SetPositionAndRotation(p, Quaternion.Euler(-14f, transform.eulerAngles.y + 40f, 9f));
      go.transform.localScale = hat.lossyScale;
      go.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
      go.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
      Destroy(go, Mathf.Max(1f, seconds));
      SetPart(pHat, 0f);
    }

    // ------------------------------------------------------------- posing
    void PoseFace(float su, bool rest) {
      bool nightSide = su >= 0.5f;
      for (int i = 0; i < piv.Length; i++) {
        var pv = piv[i];
        if (!pv) continue;
        Vector3 pos, eul, scl;
        if (rest || !tracks) {
          pos = nightSide ? nP[i] : dP[i];
          eul = nightSide ? nE[i] : dE[i];
          scl = nightSide ? nS[i] : dS[i];
        } else {
          ElySpec.SamplePivot(ref spec, i, su, out pos, out eul, out scl);
        }
        pv.localPosition = pos;
        pv.localRotation = Quaternion.Euler(eul);
        pv.localScale = scl;
      }
      for (int i = 0; i < part.Length; i++) {
        float k = rest || !partTracks ? (nightSide ? partNight[i] : partDay[i])
                                      : ElySpec.SamplePart(ref spec, i, su);
        if (i == pHat && hatDropped) k = 0f;
        SetPart(i, k);
      }
      // The flash threshold is spec.flash when above 0.3, else 0.6; from there on the day ribbon
      // hides and the night eye shows.
      bool flashed = su >= (spec.flash > 0.3f ? spec.flash : 0.6f);
      if (cDay && cDay.gameObject.activeSelf == flashed) cDay.gameObject.SetActive(!flashed);
      if (cNight && cNight.gameObject.activeSelf != flashed) cNight.gameObject.SetActive(flashed);
    }

    /// <summary>
    /// k multiplies the part's authored scale; a k of 0.001 or less deactivates the part, and
    /// SetActive is called only on a change.
    /// </summary>
    void SetPart(int i, float k) {
      if (i < 0 || i >= part.Length) return;
      var pt = part[i];
      if (!pt) return;
      bool on = k > 0.001f;
      if (on != partOn[i]) { partOn[i] = on; pt.gameObject.SetActive(on); }
      if (on) pt.localScale = partBase[i] * k;
    }

    // ------------------------------------------------------ build accessors
    public float shadowYaw = 100f;
    public float shadowLen = 1f;
    /// <summary>
    /// The unsquashed scale that each pose reapplies to root.
    /// </summary>
    float scaleBase = 1f;

    // Shared meshes and materials: the gnomon's shadow strip, the Longwalker's tally beam, and
    // the cone/flash/beam materials.
    static Mesh shadowMesh, beamMesh;
    static Material shadowMat, coneMat, flashMat, beamMat;

    // ----------------------------------------------------------------- QA
    public float qaSu = -1f;

    // ------------------------------------------------------------- animate
    float lastSu = -1f;
    float poseAcc;
    float top;
    float lastShowU = -1f;
    float travel;
    long poseBeat;
    /// <summary>
    /// NaN means no shadow yaw has been shown yet, so the first shown frame snaps straight to the
    /// target.
    /// </summary>
    float shownShadowYaw = float.NaN;
    bool tracks, partTracks;
    /// <summary>
    /// Bit flags of turn effects already fired; they are cleared when a turn starts and on every
    /// non-turning pose.
    /// </summary>
    int fxBits;

    /// <summary>
    /// Poses are throttled. A QA pose, a turn and death each return early, and a normal walk pose
    /// runs last.
    /// </summary>
    protected override void Animate(float dt) {
      if (!root) return;
      // A non-positive dt poses once at rest (or again while a QA pose is set) on a nominal
      // frame time.
      if (dt <= 0f) { if (elyPosed0 && qaSu < 0f) return; dt = 1f / 60f; }
      elyPosed0 = true;
      // A non-negative value means the owner is mid-turn; dead rigs never count as turning.
      float turnU = (owner && !deadPose) ? ElyTurn.ShowU(owner) : -1f;
      bool turning = turnU >= 0f;
      poseAcc += dt;
      // Pose rate drops under reduced quality, or beyond 18 m when not turning.
      var hero = Player.I;
      // 324 is 18 squared, so this is a distance test against 18 m.
      bool farAway = hero && (hero.Pos - transform.position).sqrMagnitude > 324f;
      // Reduced quality wins, then far-and-not-turning, else the normal rate; the defaults are 15,
      // 30 and 60 Hz.
      float hz = LodeQuality.Reduced ? LiveConfig.F("anim.elyHot", 15f, 10f, 60f)
               : farAway && !turning ? LiveConfig.F("anim.elyFar", 30f, 10f, 60f)
               : LiveConfig.F("anim.ely", 60f, 10f, 60f);
      // A skipped beat returns with poseAcc still growing, so the next pose sees the full elapsed
      // time.
      if (!AnimClock.Due(poseAcc, hz, ref poseBeat, 0.07f)) return;
      // Clamp the elapsed time so a long pause does not sprint the walk.
      dt = Mathf.Min(poseAcc, 0.1f);
      poseAcc = 0f;

      if (qaSu >= 0f) { QaPose(qaSu); Extras(dt, qaSu >= 0.6f, false, qaSu); return; }

      Track(dt);
      // The walk gaits take their phase from this running distance.
      travel += speedNow * dt;
      bool night = owner && owner.elyNight && !owner.elyUnturned;
      float flashU = spec.flash > 0.3f ? spec.flash : 0.6f;

      if (turning) {
        bool toNight = ElyTurn.ShowToNight(owner);
        // su always runs from day to night, so a turn back to day plays the same track in reverse.
        float su = toNight ? turnU : 1f - turnU;
        lastSu = su; PoseFace(su, false);
        // No walk offsets apply during a turn, so root is reset to neutral.
        root.localPosition = Vector3.zero;
        root.localRotation = Quaternion.identity;
        root.localScale = Vector3.one * scaleBase;
        top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
        ShowFx(turnU, toNight);
        Extras(dt, su >= flashU, true, su);
        return;
      }

      lastShowU = -1f;
      fxBits = 0;
      if (deadPose) {
        // Dying mid-turn keeps the last turn pose; otherwise collapse from the rest pose.
        bool keep = lastSu > 0f && lastSu < 1f;
        if (keep) PoseFace(lastSu, false); else PoseFace(night ? 1f : 0f, true);
        Death(keep ? lastSu >= flashU : night);
        Extras(dt, night, false, -1f);
        return;
      }

      lastSu = -1f;
      PoseFace(night ? 1f : 0f, true);
      top = (night ? spec.heightNight : spec.heightDay) * scaleBase;

      bool dawn = owner && owner.elyDawnstruck;
      // Dawnstruck slows all walk motion to 15% and adds a roll tremble of 0.8° at most.
      float slowK = dawn ? 0.15f : 1f;
      Vector3 rootPos = Vector3.zero, rootEul = Vector3.zero;
      float sq = 0f;

      if (kind == EnemyKind.Gnomon) Gnomon(dt * slowK, night, ref rootPos, ref rootEul, ref sq);
      else Tally(dt * slowK, night, ref rootPos, ref rootEul, ref sq);

      if (dawn) rootEul.z += Mathf.Sin(t * 37f) * 0.8f;
      root.localPosition = rootPos;
      root.localRotation = Quaternion.Euler(rootEul);
      // Squash keeps a rough volume: with sq 0.05, x and z scale to 1.025 and y to 0.95.
      float rl = 1f + sq * 0.5f, rw = 1f - sq;
      root.localScale = new Vector3(rl, rw, rl) * scaleBase;
      Extras(dt, night, false, -1f);
    }

    // ---------------------------------------------------- pivot helpers
    void Add(int i, Vector3 dpos, Vector3 deul) {
      if (i < 0) return;
      var t = piv[i];
      if (!t) return;
      t.localPosition += dpos;
      if (deul != Vector3.zero) t.localRotation = t.localRotation * Quaternion.Euler(deul);
    }
    void Scale(int i, Vector3 mul) {
      if (i < 0) return;
      var t = piv[i];
      if (t) t.localScale = Vector3.Scale(t.localScale, mul);
    }
    /// <summary>
    /// True only within m metres of the player and at a quality tier below 3.
    /// </summary>
    bool NearHero(float m) {
      var pl = Player.I;
      return pl && (pl.Pos - transform.position).sqrMagnitude < m * m && LodeQuality.Tier < 3;
    }

    // --------------------------------------------------------- Gnomon
    // Four legs step on a 1.5 m stride, the hub bobs, leans and rolls on springs, the dial
    // counter-tilts, and the blade follows a seated hand and flicks on a stab.
    float handStart;
    void Gnomon(float dt, bool night,
                ref Vector3 rootPos, ref Vector3 rootEul, ref float sq) {
      // Speed is normalised so that 1.4 counts as full stride.
      float spd = Mathf.Clamp01(speedNow / 1.4f);
      float prep = Preparation, strike = StrikeWeight;
      // One gait cycle per 1.5 of travel.
      float gait = travel / 1.5f * 6.2832f;
      bool slam = this.slam > 0f;
      if (iLeg != null) {
        for (int k = 0; k < 4; k++) {
          // legs 0 and 2 swing opposite legs 1 and 3
          float ph = gait + ((k & 1) == 0 ? 0f : Mathf.PI);
          float step = Mathf.Sin(ph) * 9f * spd;
          // Feet lift only in the positive half of the cosine, so each leg is planted half of each
          // cycle.
          float lift = Mathf.Max(0f, Mathf.Cos(ph)) * spd;
          // On a slam, legs 0 and 3 roll one way and legs 1 and 2 the other, by up to 10° at full
          // strike.
          float raise = slam ? strike * 10f * ((k == 0 || k == 3) ? -1f : 1f) : 0f;
          Add(iLeg[k], new Vector3(0f, lift * 0.06f, 0f), new Vector3(step, 0f, raise));
          Scale(iLeg[k], new Vector3(1f, 1f - lift * 0.04f - (slam ? strike * 0.07f : 0f), 1f));
        }
      }
      float waterline = Mathf.Abs(Mathf.Sin(gait)) * 0.05f * spd;
      float raiseW = slam ? prep * 0.55f - strike * 0.3f : 0f;
      // A stab leans back while preparing and forward on the strike.
      float lean = sLean.Step(spd * 2.5f + (stab ? strike * 6f - prep * 4f : 0f), 1.6f, 0.6f, dt);
      float roll = sRoll.Step(Mathf.Sin(gait) * 1.6f * spd - turn * 0.008f, 1.6f, 0.6f, dt);
      Add(iHub, new Vector3(0f, waterline + raiseW, 0f), new Vector3(lean, 0f, roll));
      // Springing toward the negated lean and roll makes the dial counter-tilt against the hub.
      float dialX = sDialX.Step(-lean, 4.5f, 0.55f, dt);
      float dialZ = sDialZ.Step(-roll, 4.5f, 0.55f, dt);
      float stroke = strokes ? Mathf.Sin(t * 45f) * 1.4f * Mathf.Max(prep, 0.3f) : 0f;
      Add(iDial, Vector3.zero, new Vector3(dialX, stroke, dialZ));
      if (iBlade >= 0) {
        var a = piv[iBlade];
        float head = 0f;
        // DeltaAngle gives the signed difference from the body's yaw to the hand yaw, so the blade
        // yaw is relative to the body.
        if (hand && owner) head = Mathf.DeltaAngle(owner.transform.eulerAngles.y, HandYaw(Time.time));
        float bladeYaw = sBlade.Step(head, 3f, 0.7f, dt);
        float flick = stab ? strike * 38f - prep * 14f : 0f;
        // Yaw is pre-multiplied, about the parent's axis, and the flick post-multiplied, about the
        // blade's own x.
        a.localRotation = Quaternion.Euler(0f, bladeYaw, 0f)
                        * a.localRotation * Quaternion.Euler(flick, 0f, 0f);
      }
      sq = slam ? strike * 0.05f : 0f;
    }

    float handFirst;

    // -------------------------------------------------------- Longwalker
    // Coat bob, lean and twist and a trailing hem on the walk, halos spin by day and
    // counter-wiggle by night, the ledger hovers at night, and the staff follows the stride.
    void Tally(float dt, bool night,
               ref Vector3 rootPos, ref Vector3 rootEul, ref float sq) {
      // Pausing zeroes only the speed-driven motion; idle halo, mask and staff motion goes on.
      float spd = paused ? 0f : Mathf.Clamp01(speedNow / 1.2f);
      float prep = Preparation, strike = StrikeWeight;
      // One stride cycle per 1.7 of travel.
      float stride = travel / 1.7f;
      float gait = stride * 6.2832f;
      float bob = Mathf.Abs(Mathf.Sin(gait)) * 0.07f * spd;
      float lean = sLean.Step(spd * 4f - prep * 5f + strike * 7f, 1.3f, 0.6f, dt);
      float roll = sRoll.Step(Mathf.Sin(gait) * 2.2f * spd - turn * 0.01f, 1.3f, 0.6f, dt);
      // Preparation twists to -32°, and the strike swings through to as much as +64°.
      float twist = -prep * 32f + strike * 64f;
      Add(iCoat, new Vector3(0f, bob, 0f), new Vector3(lean, twist, roll));
      float hemLag = sHemP.Step(-spd * 9f - lean * 0.5f, 2.2f, 0.35f, dt);
      float hemRock = sHemR.Step(-roll * 1.5f + turn * 0.015f, 2.2f, 0.35f, dt);
      Add(iHem, Vector3.zero, new Vector3(hemLag, 0f, hemRock));
      if (!night) {
        // Halos sweep 24° per second from a seeded start angle.
        float sway = Mathf.Repeat(t * 24f + seed * 57f, 360f);
        float lvl = Mathf.Sin(t * 1.3f + seed) * 0.04f;
        Spin(iHaloL, sway, lvl);
        Spin(iHaloR, sway, lvl);
      } else {
        float wig = Mathf.Sin(t * 1.1f + seed) * 3f;
        Add(iHaloL, Vector3.zero, new Vector3(0f, 0f, wig));
        Add(iHaloR, Vector3.zero, new Vector3(0f, 0f, -wig));
        Add(iLedger, new Vector3(0f, Mathf.Sin(t * 2f) * 0.012f, 0f),
            new Vector3(Mathf.Sin(t * 1.7f) * 4f, 0f, 0f));
      }
      // The mask swings up to 10° while idle, fading to none at full speed.
      Add(iMask, Vector3.zero, new Vector3(0f, Mathf.Sin(t * 0.45f + seed) * 10f * (1f - spd), 0f));
      Staff(night, spd, stride, prep, strike);
      sq = 0f;
    }

    /// <summary>
    /// Unlike Add, the yaw is pre-multiplied, so the halo spins about its parent's vertical axis.
    /// </summary>
    void Spin(int i, float yaw, float bob) {
      if (i < 0) return;
      var t = piv[i];
      if (!t) return;
      t.localPosition += new Vector3(0f, bob, 0f);
      t.localRotation = Quaternion.Euler(0f, yaw, 0f) * t.localRotation;
    }

    // By night the staff sways and swings with the attack; by day it is planted below the
    // hand pivot and moves with the stride.
    void Staff(bool night, float sp, float stride, float prep, float strike) {
      if (iStaff < 0) return;
      var a = piv[iStaff];
      if (!a) return;
      if (night) {
        Add(iStaff, new Vector3(0f, Mathf.Sin(t * 1.4f) * 0.03f, 0f),
            new Vector3(Mathf.Sin(t * 0.9f) * 2f, 0f, -prep * 25f + strike * 50f));
        return;
      }
      // The day anchor position, which at rest equals the position PoseFace just set.
      var hip = dP[iStaff];
      // the hand retraces the stride: set down behind, swing forward clear of the ground
      float ph = Mathf.Repeat(stride, 1f);
      float fwd; float lift = 0f;
      if (ph < 0.6f) fwd = 0.45f - 0.9f * (ph / 0.6f);
      else {
        float u = (ph - 0.6f) / 0.4f;
        float q = u * u * (3f - 2f * u);
        fwd = -0.45f + 0.9f * q;
        lift = Mathf.Sin(u * Mathf.PI) * 0.14f;
      }
      fwd *= sp; lift *= sp;
      // The tip sits 2.2 below the hip, and the pivot is then placed 2.2 along the line from the
      // tip toward a grip point 0.75 above the hip.
      Vector3 local = hip + new Vector3(0f, -2.2f + lift, fwd);
      Vector3 dir = hip + new Vector3(0f, 0.75f, 0f) - local;
      float len = dir.magnitude;
      if (len < 0.001f) return;
      dir /= len;
      a.localRotation = Quaternion.FromToRotation(Vector3.up, dir);
      a.localPosition = local + dir * 2.2f;
    }

    // ---------------------------------------------------- shared motion
    void Extras(float dt, bool nightShown, bool show, float su) {
      if (kind == EnemyKind.Gnomon) {
        if (!shadowT) return;
        // The shadow shows only by day and when not dead, and during a turn only while su is under
        // 0.35.
        bool on = shadowOn && !deadPose && !nightShown && (!show || su < 0.35f);
        if (shadowT.gameObject.activeSelf != on) shadowT.gameObject.SetActive(on);
        if (!on) return;
        // The shadow turns toward the hand's yaw quickly while a hand is seated and settles
        // back to shadowYaw at 30 deg/s otherwise.
        float wantYaw = hand && owner ? HandYaw(Time.time) : shadowYaw;
        // It turns at 420° per second while a hand is seated.
        shownShadowYaw = float.IsNaN(shownShadowYaw) ? wantYaw
          : Mathf.MoveTowardsAngle(shownShadowYaw, wantYaw,
                                   (hand ? 420f : 30f) * Mathf.Max(dt, 0.001f));
        shadowT.rotation = Quaternion.Euler(0f, shownShadowYaw, 0f);
        shadowT.localScale = new Vector3(scaleBase, 1f, shadowLen * scaleBase);
        return;
      }
      // Tally cone
      bool coneNow = coneOn && !deadPose && !show
                  && owner && (qaSu < 0f || qaSu >= 0.6f);
      if (coneT && coneT.gameObject.activeSelf != coneNow) coneT.gameObject.SetActive(coneNow);
      if (beamT && beamT.gameObject.activeSelf != coneNow) beamT.gameObject.SetActive(coneNow);
      if (!coneNow || !coneT) return;
      float yr = coneYaw * Mathf.Deg2Rad;
      Vector3 dir = new Vector3(Mathf.Sin(yr), 0f, Mathf.Cos(yr));
      // The cone apex sits 0.8 ahead along coneYaw, 0.05 above the owner's feet.
      Vector3 anchor = owner.transform.position + dir * 0.8f;
      anchor.y = owner.transform.position.y + 0.05f;
      coneT.SetPositionAndRotation(anchor, Quaternion.Euler(0f, coneYaw, 0f));
      // Re-upload the fan only when a ray length changed.
      if (rays != null && rays.Length >= 9) {
        bool moved = false;
        for (int i = 0; i < 9; i++)
          if (Mathf.Abs(rays[i] - coneShown[i]) > 0.05f) { moved = true; break; }
        if (moved) {
          for (int i = 0; i < 9; i++) {
            coneShown[i] = rays[i];
            float a = (-15f + 3.75f * i) * Mathf.Deg2Rad;
            coneV[1 + i] = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * rays[i];
          }
          coneMesh.vertices = coneV;
        }
      }
      // The material is swapped only when the flash state changes.
      if (coneR && coneFlash != coneWasFlash) {
        coneWasFlash = coneFlash;
        coneR.sharedMaterial = coneFlash ? flashMat : coneMat;
      }
      if (beamT && iStaff >= 0 && piv[iStaff]) {
        // The beam starts at a point fixed in staff-pivot space and ends 60% of the centre ray
        // ahead of the apex, capped at 6: a 12 ray gives 6 and a 5 ray gives 3.
        Vector3 from = piv[iStaff].TransformPoint(new Vector3(0f, 1.35f, 0.3f));
        Vector3 to = anchor + dir * Mathf.Min(6f, coneShown[4] * 0.6f);
        Vector3 d = to - from;
        float l = d.magnitude;
        // Below 0.1 length the beam keeps its last placement.
        if (l > 0.1f) { beamT.SetPositionAndRotation(from, Quaternion.LookRotation(d / l));
          beamT.localScale = new Vector3(1f, 1f, l); }
      }
    }

    bool coneWasFlash;

    // Turn-to-night effects, each fired once per turn and only near the hero.
    void ShowFx(float su, bool toNight) {
      // A negative lastShowU marks a turn's first frame, so the flags reset.
      if (lastShowU < 0f) fxBits = 0;
      lastShowU = su;
      // Effects play only on turns to night within 32 m of the player.
      if (!toNight || !NearHero(32f)) return;
      Vector3 at = transform.position;
      if (kind == EnemyKind.Gnomon) {
        // Three glows on the dial stepped over the turn, then the flash sounds.
        for (int b = 0; b < 3 && iDial >= 0; b++) {
          int bit = 1 << b;
          // The glows start at su 1/14, 3/14 and 5/14; for example, b 1 gives 1/7 + 1/14 ≈ 0.214.
          float start = b * (3f / 7f) / 3f + 1f / 14f;
          if (su < start || (fxBits & bit) != 0) continue;
          fxBits |= bit;
          // The glows sit at 45°, 165° and 285° around the dial.
          float a = (4 * b + 1.5f) * 30f * Mathf.Deg2Rad;
          Fx.Glow(piv[iDial].TransformPoint(new Vector3(Mathf.Sin(a) * 1.06f, 0.12f,
                  Mathf.Cos(a) * 1.06f)), Art.Hex("ff8a2a"), 4, 0.35f, 0.5f, 0.05f, 0.5f);
        }
        // Bit 8 marks that the sounds have played.
        if (su >= spec.flash && (fxBits & 8) == 0) {
          fxBits |= 8;
          Sfx.PlayAt("boom", at, 0.25f, 0.08f);
          Sfx.PlayAt("chime", at, 0.3f, 0.08f);
        }
        return;
      }
      // Longwalker: a halo burst with a chime, then a staff glow, once each.
      if (su >= 0.3f && (fxBits & 1) == 0 && iHaloL >= 0) {
        fxBits |= 1;
        Fx.Burst(piv[iHaloL].position, Art.Hex("ffd88a"), 6, 2.2f, 0.06f, 0.5f, 0.3f);
        Sfx.PlayAt("chime", at, 0.25f, 0.08f);
      }
      if (su >= 0.5f && (fxBits & 2) == 0 && iStaff >= 0) {
        fxBits |= 2;
        Fx.Glow(piv[iStaff].TransformPoint(new Vector3(0f, 1.35f, 0.3f)),
                Art.Hex("fff4d6"), 6, 0.3f, 0.6f, 0.06f, 0.5f);
      }
    }

    // -------------------------------------------------------------- death
    void Death(bool night) {
      // The collapse eases in over 0.8 of deathT with smoothstep; deathT 0.4 gives u 0.5 and e
      // 0.5.
      float u = Mathf.Clamp01(deathT / 0.8f);
      float e = u * u * (3f - 2f * u);
      if (kind == EnemyKind.Gnomon) {
        if (iLeg != null)
          for (int k = 0; k < 4; k++) {
            int sgn = (k == 0 || k == 3) ? -1 : 1;
            Add(iLeg[k], Vector3.zero, new Vector3(0f, 0f, sgn * 35f * e));
            Scale(iLeg[k], new Vector3(1f, 1f - 0.3f * e, 1f));
          }
        Add(iHub, new Vector3(0f, -1.05f * e, 0f), new Vector3(16f * e, 0f, 7f * e));
        Add(iBlade, Vector3.zero, new Vector3(-40f * e, 0f, 25f * e));
      } else {
        Add(iCoat, new Vector3(0f, -1.1f * e, -0.1f * e),
            new Vector3(night ? 22f * e : -14f * e, 0f, 6f * e));
        Scale(iHem, new Vector3(1f + 0.15f * e, 1f - 0.45f * e, 1f + 0.15f * e));
        Add(iStaff, new Vector3(0.3f * e, -1.2f * e, 0f), new Vector3(0f, 0f, -70f * e));
        // The ledger shrinks from its night scale to zero as e reaches 1.
        if (night && pLedger >= 0) SetPart(pLedger, partNight[pLedger] * (1f - e));
      }
      // Death ends on a neutral root, so a walk squash never carries into the collapse.
      root.localPosition = Vector3.zero;
      root.localRotation = Quaternion.identity;
      root.localScale = Vector3.one * scaleBase;
    }

    // Holds the rig at a fixed day-to-night value for inspection.
    public void QaPose(float su) {
      su = Mathf.Clamp01(su);
      PoseFace(su, su <= 0f || su >= 1f);
      root.localPosition = Vector3.zero;
      root.localRotation = Quaternion.identity;
      root.localScale = Vector3.one * scaleBase;
      top = Mathf.Lerp(spec.heightDay, spec.heightNight, su) * scaleBase;
    }
  }
}
